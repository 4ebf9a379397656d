namespace GARNODOR.Core.Marketing;

/// <summary>A saved email: subject and HTML body with merge fields.</summary>
public class EmailTemplate
{
    public int Id { get; set; }

    public string Name { get; set; } = "";

    public string CampaignName { get; set; } = "";

    public string Subject { get; set; } = "";

    public string BodyHtml { get; set; } = "";

    /// <summary>The user who saved the template; only they or an Admin may change it.</summary>
    public string CreatedBy { get; set; } = "";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
