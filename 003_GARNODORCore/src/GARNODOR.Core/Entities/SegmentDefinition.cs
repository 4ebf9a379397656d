namespace GARNODOR.Core.Entities;

/// <summary>A saved, named mailing audience described by JSON criteria.</summary>
public class SegmentDefinition
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";

    /// <summary>The segment's criteria as JSON.</summary>
    public string CriteriaJson { get; set; } = "";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public string CreatedBy { get; set; } = "";

    public bool IsPinned { get; set; }
    /// <summary>
    /// LastResultCount and LastRunAt describe the latest recorded run; LastRunAt is null until one
    /// is recorded. CriteriaJson starts empty, not "{}".
    /// </summary>
    public int LastResultCount { get; set; }
    public DateTime? LastRunAt { get; set; }
}
