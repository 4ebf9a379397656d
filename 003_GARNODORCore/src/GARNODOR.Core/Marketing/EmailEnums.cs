namespace GARNODOR.Core.Marketing;

/// <summary>Reasons recorded on an email-suppression row (PRD §19.5).</summary>
public static class EmailSuppressionReason
{
    /// <summary>
    /// Exact, case-sensitive reason strings written on the suppression row.
    /// </summary>
    public const string Unsubscribed = "Unsubscribed";
    public const string Bounced = "Bounced";
    public const string Manual = "Manual";
}
