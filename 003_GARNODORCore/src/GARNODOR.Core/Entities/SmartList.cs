namespace GARNODOR.Core.Entities;

/// <summary>A saved filter over the businesses, stored as JSON.</summary>
public class SmartList
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";

    /// <summary>The filter spec as raw JSON, so filters can grow without schema changes.</summary>
    public string FilterJson { get; set; } = "{}";

    /// <summary>
    /// Timestamps are UTC. FilterJson defaults to an empty JSON object, so a new list starts with
    /// no filter fields.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public string CreatedBy { get; set; } = "";

    public bool IsPinned { get; set; }
    /// <summary>
    /// LastRunAt is null until a run is recorded.
    /// </summary>
    public int LastResultCount { get; set; }
    public DateTime? LastRunAt { get; set; }
}
