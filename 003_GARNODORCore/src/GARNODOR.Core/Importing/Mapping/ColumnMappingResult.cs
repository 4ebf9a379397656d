namespace GARNODOR.Core.Importing.Mapping;

/// <summary>The business field one source column maps to; no target means the column is skipped.</summary>
public class ColumnMappingResult
{
    public string SourceColumn { get; set; } = "";

    public string? TargetFieldKey { get; set; }

    public string? TargetDisplayName { get; set; }

    /// <summary>How well the column name matched the field, 0 to 1.</summary>
    public double Confidence { get; set; }

    public bool IsAutoMapped { get; set; }
}
