namespace GARNODOR.Core.Marketing;

/// <summary>
/// A saved batch of merged emails to a Smart List recipient set, with its send progress and
/// optional status rule.
/// </summary>
public class EmailCampaign
{
    public int Id { get; set; }

    public string Name { get; set; } = "";

    public string Subject { get; set; } = "";

    public string BodyHtml { get; set; } = "";

    public int? TemplateId { get; set; }

    /// <summary>
    /// Holds one of the EmailCampaignStatus strings; a new campaign starts as Draft.
    /// </summary>
    public string Status { get; set; } = EmailCampaignStatus.Draft;

    public int TotalRecipients { get; set; }

    public int SentCount { get; set; }

    public int FailedCount { get; set; }

    public int SkippedCount { get; set; }

    public string ScheduledBy { get; set; } = "";

    public DateTime? ScheduledSendAtUtc { get; set; }

    public bool SkipAlreadySentTemplate { get; set; }

    public bool StatusRuleEnabled { get; set; }

    public string StatusRuleAction { get; set; } = "";

    public string StatusRuleStatus { get; set; } = "";

    public string StatusRuleCrmStatus { get; set; } = "";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? StartedAt { get; set; }

    public DateTime? CompletedAt { get; set; }

    /// <summary>The stored status rule, or null when the rule is turned off.</summary>
    public StatusCrmRule? GetStatusRule()
    {
        if (!StatusRuleEnabled)
        {
            return null;
        }

        // A disabled rule reads as null even when the three text fields still hold values.
        return new StatusCrmRule(StatusRuleAction, StatusRuleStatus, StatusRuleCrmStatus);
    }

    public void SetStatusRule(StatusCrmRule? rule)
    {
        // Passing null turns the rule off and blanks all three fields, so no old values linger
        // behind the flag.
        StatusRuleEnabled = rule is not null;
        StatusRuleAction = rule?.Action ?? "";
        StatusRuleStatus = rule?.Status ?? "";
        StatusRuleCrmStatus = rule?.CrmStatus ?? "";
    }
}

/// <summary>
/// Campaign statuses for the {{mail merge}} email workflow: a saved batch of merged emails to
/// a Smart List recipient set.
/// </summary>
public static class EmailCampaignStatus
{
    public const string Draft = "Draft";

    /// <summary>
    /// Launched and waiting for the Windows helper's next poll; the saved list can no longer be
    /// edited or launched again until the campaign completes or is cancelled.
    /// </summary>
    public const string Scheduled = "Scheduled";

    /// <summary>
    /// The helper has taken the campaign and is sending. Also reachable by cancelling an
    /// in-flight campaign: the helper may still be finishing its current send.
    /// </summary>
    public const string Sending = "Sending";

    public const string Completed = "Completed";
    public const string Cancelled = "Cancelled";

    /// <summary>
    /// Every status must appear here too; the list runs in lifecycle order with Cancelled last.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        Draft,
        Scheduled,
        Sending,
        Completed,
        Cancelled
    };
}

/// <summary>
/// Per-recipient send tracking. <see cref="EmailRecipientStatus.Suppressed"/> means the
/// address was already on the <see cref="EmailSuppression"/> list and was skipped without a
/// send attempt; <see cref="EmailRecipientStatus.InvalidEmail"/> means the business had no
/// usable address.
/// </summary>
public static class EmailRecipientStatus
{
    public const string Pending = "Pending";
    public const string Sent = "Sent";
    public const string Failed = "Failed";
    public const string Suppressed = "Suppressed";
    public const string InvalidEmail = "InvalidEmail";
    public const string AlreadySentTemplate = "AlreadySentTemplate";
    public const string ExcludedByStatusRule = "ExcludedByStatusRule";

    /// <summary>
    /// Every recipient status must be listed here as well; only Pending marks a recipient not yet
    /// settled.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        Pending,
        Sent,
        Failed,
        Suppressed,
        InvalidEmail,
        AlreadySentTemplate,
        ExcludedByStatusRule
    };
}
