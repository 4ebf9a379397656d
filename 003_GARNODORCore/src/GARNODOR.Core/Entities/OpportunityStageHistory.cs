/*
 * Records one stage change for an opportunity, with ChangedBy defaulting to "System" and ChangedAt
 * to the object's UTC creation time.
 */
namespace GARNODOR.Core.Entities;

/// <summary>One stage transition for an opportunity.</summary>
public class OpportunityStageHistory
{
    public int Id { get; set; }
    public int OpportunityId { get; set; }
    public string FromStage { get; set; } = "";
    public string ToStage { get; set; } = "";

    public string ChangedBy { get; set; } = "System";
    public string Notes { get; set; } = "";
    public DateTime ChangedAt { get; set; } = DateTime.UtcNow;
}
