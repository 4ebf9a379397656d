namespace GARNODOR.Core.Importing;

/// <summary>What a first look at an import file found: type, size, encoding, delimiter and columns.</summary>
public class FileInspectionResult
{
    public string FilePath { get; set; } = "";

    public string FileName { get; set; } = "";

    public string FileType { get; set; } = "";

    public long FileSizeBytes { get; set; }

    public string FileSizeDisplay { get; set; } = "";

    public string EncodingName { get; set; } = "";

    public string Delimiter { get; set; } = "";

    public int EstimatedRows { get; set; }

    public int EstimatedColumns { get; set; }

    public List<string> Columns { get; set; } = new();

    public bool HasHeaderRow { get; set; }

    public bool IsSupported { get; set; }

    public string Message { get; set; } = "";

    public List<string> Warnings { get; set; } = new();
}
