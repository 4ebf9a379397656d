namespace GARNODOR.Core.Entities;

/// <summary>A file attached to an activity, copied into the app's data folder.</summary>
public class ActivityAttachment
{
    public int Id { get; set; }
    public int ActivityId { get; set; }
    public string FileName { get; set; } = "";
    public string OriginalFileName { get; set; } = "";
    public string StoragePath { get; set; } = "";
    public DateTime UploadedAt { get; set; } = DateTime.UtcNow;
}
