/*
 * Holds a deal's stage, status, value and timestamps; the defaults "Lead" and "Open" equal
 * OpportunityStages.Lead and OpportunityStatuses.Open.
 */
namespace GARNODOR.Core.Entities;

/// <summary>A sales opportunity for a business, moving through the pipeline stages.</summary>
public class Opportunity
{
    public int Id { get; set; }
    public int BusinessId { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    /// <summary>
    /// Stage and Status are separate plain strings, and nothing here keeps them consistent with
    /// each other.
    /// </summary>
    public string Stage { get; set; } = "Lead";
    public string Status { get; set; } = "Open";
    public decimal EstimatedValue { get; set; }
    public int Probability { get; set; } = 10;
    public DateTime? ExpectedCloseDate { get; set; }
    public string AssignedUser { get; set; } = "";
    public string Description { get; set; } = "";
    public string Notes { get; set; } = "";
    public string LostReason { get; set; } = "";
    public DateTime? WonAt { get; set; }
    public DateTime? LostAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
