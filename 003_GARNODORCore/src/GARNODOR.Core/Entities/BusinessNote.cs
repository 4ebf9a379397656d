namespace GARNODOR.Core.Entities;

/// <summary>A free-text note on a business.</summary>
public class BusinessNote
{
    public int Id { get; set; }
    public int BusinessId { get; set; }
    public string Text { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
