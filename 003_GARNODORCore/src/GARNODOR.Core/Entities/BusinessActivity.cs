namespace GARNODOR.Core.Entities;

/// <summary>An entry in a business's activity timeline: a call, email, meeting, task and so on.</summary>
public class BusinessActivity
{
    public int Id { get; set; }
    public int BusinessId { get; set; }

    /// <summary>One of <c>ActivityTypes</c>.</summary>
    public string Type { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Description { get; set; } = "";
    public string Outcome { get; set; } = "";

    /// <summary>One of <c>ActivityPriorities</c>.</summary>
    public string Priority { get; set; } = "";

    /// <summary>One of <c>ActivityStatuses</c>.</summary>
    public string Status { get; set; } = "";
    public string AssignedUser { get; set; } = "";
    public string CreatedBy { get; set; } = "";

    public DateTime ActivityAt { get; set; } = DateTime.UtcNow;
    public DateTime? DueAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public int DurationMinutes { get; set; }

    public int? RelatedFollowUpId { get; set; }
    public int? RelatedOpportunityId { get; set; }
    public int? RelatedEmailCampaignId { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
