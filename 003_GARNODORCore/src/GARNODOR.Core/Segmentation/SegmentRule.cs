/*
 * One segment condition; by default a Contains test on BusinessName, with an optional second
 * value.
 */
namespace GARNODOR.Core.Segmentation;

public sealed class SegmentRule
{
    public string Field { get; set; } = "BusinessName";

    public SegmentOperator Operator { get; set; } = SegmentOperator.Contains;

    public string Value { get; set; } = "";

    public string SecondaryValue { get; set; } = "";
}
