/*
 * Describes one field a segment rule can target: its key, display name, value type and allowed
 * operators.
 */
namespace GARNODOR.Core.Segmentation;

public sealed class SegmentFieldDefinition
{
    public string Key { get; init; } = "";

    public string DisplayName { get; init; } = "";

    public SegmentValueType ValueType { get; init; }

    public IReadOnlyList<SegmentOperator> Operators { get; init; } = Array.Empty<SegmentOperator>();
}
