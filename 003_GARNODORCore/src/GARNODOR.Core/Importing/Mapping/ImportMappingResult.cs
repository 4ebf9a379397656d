namespace GARNODOR.Core.Importing.Mapping;

/// <summary>The fields a column can map to, and the mapping chosen for each source column.</summary>
public class ImportMappingResult
{
    public List<ImportFieldDefinition> AvailableFields { get; set; } = new();

    public List<ColumnMappingResult> Columns { get; set; } = new();
}
