/*
 * Read-only row types that the dashboard's grids bind to: pipeline stage totals, at-risk
 * opportunities, recent activities and due follow-ups. Each exposes init-only data plus text
 * properties that format money with no decimals in the current culture, and dates and times for
 * display.
 */
namespace GARNODOR.App.ViewModels.Dashboard;

public sealed class PipelineStageMetricRow
{
    public string Stage { get; init; } = "";
    public int Count { get; init; }
    public decimal Value { get; init; }
    public decimal WeightedValue { get; init; }
    /// <summary>
    /// C0 rounds to whole currency units; in en-US, 12,500.40 shows as $12,500.
    /// </summary>
    public string ValueText => Value.ToString("C0");
    public string WeightedValueText => WeightedValue.ToString("C0");
}

public sealed class AtRiskOpportunityRow
{
    public int OpportunityId { get; init; }
    public string OpportunityName { get; init; } = "";
    public string BusinessName { get; init; } = "";
    public string Stage { get; init; } = "";
    public decimal Value { get; init; }
    public int DaysInStage { get; init; }
    public DateTime? ExpectedCloseDate { get; init; }
    public string Owner { get; init; } = "";
    public string Reason { get; init; } = "";
    public string ValueText => Value.ToString("C0");
    /// <summary>
    /// An unset close date shows "Not set", and a set date is formatted as stored, with no
    /// time-zone conversion.
    /// </summary>
    public string ExpectedCloseText => ExpectedCloseDate?.ToString("MMM d, yyyy") ?? "Not set";
}

public sealed class DashboardActivityRow
{
    public string BusinessName { get; init; } = "";
    public string Type { get; init; } = "";
    public string Subject { get; init; } = "";
    public string Description { get; init; } = "";
    public DateTime ActivityAt { get; init; }
    /// <summary>
    /// ToLocalTime treats an Unspecified-kind value as UTC, so ActivityAt and DueAt are expected to
    /// be held in UTC.
    /// </summary>
    public string ActivityAtText => ActivityAt.ToLocalTime().ToString("MMM d, h:mm tt");
}

public sealed class DashboardFollowUpRow
{
    public int BusinessId { get; init; }
    public string BusinessName { get; init; } = "";
    public string Type { get; init; } = "";
    public string Subject { get; init; } = "";
    public DateTime DueAt { get; init; }
    public string Owner { get; init; } = "";
    public string DueText => DueAt.ToLocalTime().ToString("MMM d, h:mm tt");
}
