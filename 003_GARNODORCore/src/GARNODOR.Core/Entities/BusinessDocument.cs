namespace GARNODOR.Core.Entities;

/// <summary>A document kept for a business, copied into the app's data folder.</summary>
public class BusinessDocument
{
    public int Id { get; set; }
    public int BusinessId { get; set; }
    public string FileName { get; set; } = "";
    public string StoragePath { get; set; } = "";
    public string Category { get; set; } = "";
    public string? Description { get; set; }
    public long FileSizeBytes { get; set; }
    public string UploadedBy { get; set; } = "";
    public DateTime UploadedAt { get; set; } = DateTime.UtcNow;
}
