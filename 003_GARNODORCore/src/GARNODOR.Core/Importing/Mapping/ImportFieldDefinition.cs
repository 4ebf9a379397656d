namespace GARNODOR.Core.Importing.Mapping;

/// <summary>A business field an import column can map to, with the column names that suggest it.</summary>
public class ImportFieldDefinition
{
    public string FieldKey { get; set; } = "";

    public string DisplayName { get; set; } = "";

    public bool IsRequired { get; set; }

    public List<string> Synonyms { get; set; } = new();
}
