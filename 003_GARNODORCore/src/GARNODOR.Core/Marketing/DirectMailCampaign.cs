namespace GARNODOR.Core.Marketing;

/// <summary>
/// A saved direct mail batch over a Smart List, with its print and export progress.
/// </summary>
public class DirectMailCampaign
{
    public int Id { get; set; }

    public string Name { get; set; } = "";

    /// <summary>
    /// Holds one of the DirectMailCampaignStatus strings; a new campaign starts as Draft.
    /// </summary>
    public string Status { get; set; } = DirectMailCampaignStatus.Draft;

    /// <summary>
    /// A layout name; LabelSheetLayout.ByName maps a blank or unknown name to Avery 5160.
    /// </summary>
    public string LabelSheetLayout { get; set; } = "";

    public int TotalRecipients { get; set; }

    /// <summary>
    /// Kept apart from ExportedCount, in line with printing and exporting being tracked separately.
    /// </summary>
    public int PrintedCount { get; set; }

    public int ExportedCount { get; set; }

    public int SkippedCount { get; set; }

    public string CreatedBy { get; set; } = "";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? StartedAt { get; set; }

    public DateTime? CompletedAt { get; set; }
}

/// <summary>
/// Campaign statuses for the non-printer direct mail workflow. A campaign is a saved batch over
/// a Smart List; printing and exporting are tracked separately so reprint and export work can
/// coexist without losing who was already printed.
/// </summary>
public static class DirectMailCampaignStatus
{
    public const string Draft = "Draft";
    public const string Printing = "Printing";
    public const string Exporting = "Exporting";
    public const string Completed = "Completed";
    public const string Cancelled = "Cancelled";

    /// <summary>
    /// A new status must be added to this list as well as declared as a constant.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        Draft,
        Printing,
        Exporting,
        Completed,
        Cancelled
    };
}

/// <summary>
/// Per-recipient direct mail tracking. <see cref="DirectMailRecipientStatus.Skipped"/> means
/// the business lacked a usable postal address when the campaign was saved.
/// </summary>
public static class DirectMailRecipientStatus
{
    public const string Pending = "Pending";
    public const string Printed = "Printed";
    public const string Exported = "Exported";
    public const string Skipped = "Skipped";

    public static readonly IReadOnlyList<string> All = new[]
    {
        Pending,
        Printed,
        Exported,
        Skipped
    };
}
