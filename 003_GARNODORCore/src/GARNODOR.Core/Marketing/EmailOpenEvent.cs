namespace GARNODOR.Core.Marketing;

/// <summary>An open of a campaign email, as synced from the tracking server.</summary>
public class EmailOpenEvent
{
    public int Id { get; set; }

    public int CampaignId { get; set; }

    public int RecipientId { get; set; }

    /// <summary>The tracking server's event id, so a sync never stores an event twice.</summary>
    public long RemoteEventId { get; set; }

    public DateTime OpenedAtUtc { get; set; }

    public string IpAddress { get; set; } = "";

    public string UserAgent { get; set; } = "";
}
