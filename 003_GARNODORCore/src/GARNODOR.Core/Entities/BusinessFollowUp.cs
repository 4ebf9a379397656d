namespace GARNODOR.Core.Entities;

/// <summary>A planned contact with a business (Keep in Touch), optionally created for a key date.</summary>
public class BusinessFollowUp
{
    public int Id { get; set; }
    public int BusinessId { get; set; }

    /// <summary>The key date this reminder was created for, if any.</summary>
    public int? KeyDateId { get; set; }

    public string Type { get; set; } = "Call";
    public string Subject { get; set; } = "";
    public string Description { get; set; } = "";
    public string AssignedTo { get; set; } = "";

    /// <summary>Pending, Open or Completed.</summary>
    public string Status { get; set; } = "Pending";

    public DateTime DueAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
