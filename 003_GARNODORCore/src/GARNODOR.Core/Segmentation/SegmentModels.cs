namespace GARNODOR.Core.Segmentation;

/// <summary>
/// Column categories used by the segment field catalog (PRD §12.4).
/// </summary>
public enum SegmentValueType
{
    Text,
    Number,
    Date,
    Boolean
}

/// <summary>
/// Comparison operators supported by dynamic segments (PRD §12.5).
/// </summary>
public enum SegmentOperator
{
    /// <summary>
    /// Member order fixes each operator's numeric value, so inserting a member shifts all values
    /// after it.
    /// </summary>
    Equals,
    NotEquals,
    Contains,
    NotContains,
    StartsWith,
    EndsWith,
    IsEmpty,
    IsNotEmpty,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
    Between,
    OnOrAfter,
    OnOrBefore
}

/// <summary>
/// Top-level expression group combinator (PRD §12.7).
/// </summary>
public enum SegmentLogicalOperator
{
    /// <summary>
    /// And is the zero value, so an unset combinator means And.
    /// </summary>
    And,
    Or
}
