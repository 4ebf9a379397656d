namespace GARNODOR.Core.Entities;

/// <summary>The record of one import: its file, template and row counts.</summary>
public class ImportSession
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string SourceFile { get; set; } = "";
    public string FileType { get; set; } = "CSV";
    public string Status { get; set; } = "";
    public string TemplateUsed { get; set; } = "";
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }
    public int TotalRows { get; set; }
    public int TotalColumns { get; set; }
    public int ImportedRows { get; set; }
    public int WarningCount { get; set; }
    public int ErrorCount { get; set; }
    public int DuplicateCount { get; set; }
}
