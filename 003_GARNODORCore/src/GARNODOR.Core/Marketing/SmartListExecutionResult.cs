/*
 * Carries one run of a Smart List: the list and criteria used, the matched businesses, their
 * count, and when it ran.
 */
using GARNODOR.Core.Entities;

namespace GARNODOR.Core.Marketing;

public class SmartListExecutionResult
{
    public SmartList SmartList { get; set; } = new();

    public SmartListCriteria Criteria { get; set; } = new();

    public IReadOnlyList<Business> Businesses { get; set; } = Array.Empty<Business>();

    public int TotalCount { get; set; }

    /// <summary>
    /// Defaults to the moment this result is constructed, in UTC.
    /// </summary>
    public DateTime ExecutedAtUtc { get; set; } = DateTime.UtcNow;
}
