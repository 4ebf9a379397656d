/*
 * One numbered group of segment rules joined by a single logical operator.
 */
namespace GARNODOR.Core.Segmentation;

public sealed class SegmentGroup
{
    public int GroupNumber { get; set; } = 1;

    public SegmentLogicalOperator LogicalOperator { get; set; }

    public List<SegmentRule> Rules { get; set; } = new();
}
