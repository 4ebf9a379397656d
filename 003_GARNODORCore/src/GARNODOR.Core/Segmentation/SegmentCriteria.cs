/*
 * Top-level segment filter: groups of rules combined by GroupOperator.
 */
namespace GARNODOR.Core.Segmentation;

public sealed class SegmentCriteria
{
    public SegmentLogicalOperator GroupOperator { get; set; }

    public List<SegmentGroup> Groups { get; set; } = new();
}
