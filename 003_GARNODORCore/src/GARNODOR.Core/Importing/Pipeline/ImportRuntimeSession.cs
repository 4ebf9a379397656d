using GARNODOR.Core.Importing.Preview;

namespace GARNODOR.Core.Importing.Pipeline;

/// <summary>One run of the streaming import pipeline over a file.</summary>
public class ImportRuntimeSession
{
    public string FilePath { get; set; } = "";

    public string FileName { get; set; } = "";

    public string FileType { get; set; } = "";

    public DateTime StartedAt { get; set; } = DateTime.Now;

    public DateTime? CompletedAt { get; set; }

    public int TotalRows { get; set; }

    public int TotalColumns { get; set; }

    public List<PreviewColumn> Columns { get; set; } = new();

    public List<PreviewRow> PreviewRows { get; set; } = new();
}
