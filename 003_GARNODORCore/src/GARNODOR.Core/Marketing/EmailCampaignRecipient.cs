namespace GARNODOR.Core.Marketing;

/// <summary>One business in an email campaign, with its send status and opens.</summary>
public class EmailCampaignRecipient
{
    public int Id { get; set; }

    public int CampaignId { get; set; }

    public int BusinessId { get; set; }

    public string BusinessName { get; set; } = "";

    public string Email { get; set; } = "";

    public string Status { get; set; } = "";

    /// <summary>The token in the recipient's open pixel and unsubscribe link.</summary>
    public string TrackingToken { get; set; } = "";

    public string ErrorMessage { get; set; } = "";

    public DateTime? SentAtUtc { get; set; }

    public int OpenCount { get; set; }

    public DateTime? FirstOpenedAtUtc { get; set; }

    public DateTime? LastOpenedAtUtc { get; set; }
}
