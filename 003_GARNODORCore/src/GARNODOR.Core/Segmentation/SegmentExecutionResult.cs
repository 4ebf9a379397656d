/*
 * Carries a segment run's matched businesses, a count, the elapsed duration and a truncation flag.
 */
using GARNODOR.Core.Entities;

namespace GARNODOR.Core.Segmentation;

public sealed class SegmentExecutionResult
{
    public IReadOnlyList<Business> Businesses { get; init; } = Array.Empty<Business>();

    public int TotalCount { get; init; }

    public TimeSpan Duration { get; init; }

    public bool WasTruncated { get; init; }
}
