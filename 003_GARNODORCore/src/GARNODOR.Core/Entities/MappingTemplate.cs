namespace GARNODOR.Core.Entities;

/// <summary>A saved selection of which source columns map onto which Business fields.</summary>
public class MappingTemplate
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>CSV or JSON — what kind of file this template is meant for.</summary>
    public string FileType { get; set; } = "CSV";
    public string Description { get; set; } = "";
    /// <summary>Source field name (the CSV header or JSON field name) mapped to a Business field key.</summary>
    public string MappingJson { get; set; } = "{}";
    /// <summary>
    /// Stored in UTC. LastUsedAt is null until a use is recorded. FieldCount is not derived from
    /// MappingJson and has to be updated with it.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastUsedAt { get; set; }
    /// <summary>Snapshot of how many fields are mapped.</summary>
    public int FieldCount { get; set; }
}
