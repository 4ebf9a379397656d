namespace GARNODOR.Core.Marketing;

/// <summary>
/// One business in a direct mail campaign, with its address frozen when the campaign was saved
/// (<see cref="DirectMailRecipientStatus"/>).
/// </summary>
public class DirectMailCampaignRecipient
{
    public int Id { get; set; }

    public int CampaignId { get; set; }

    public int BusinessId { get; set; }

    public string BusinessName { get; set; } = "";

    public string AddressLine { get; set; } = "";

    public string City { get; set; } = "";

    public string Province { get; set; } = "";

    public string PostalCode { get; set; } = "";

    public string Country { get; set; } = "";

    public string Status { get; set; } = DirectMailRecipientStatus.Pending;

    public string ErrorMessage { get; set; } = "";

    public DateTime? PrintedAtUtc { get; set; }

    public DateTime? ExportedAtUtc { get; set; }
}
