namespace GARNODOR.Core.Importing.Preview;

/// <summary>The first rows of an import file, split into columns.</summary>
public class ImportPreviewResult
{
    public string FilePath { get; set; } = "";

    public string FileType { get; set; } = "";

    public string Delimiter { get; set; } = "";

    public bool Success { get; set; }

    public string Message { get; set; } = "";

    public List<PreviewColumn> Columns { get; set; } = new();

    public List<PreviewRow> Rows { get; set; } = new();
}
