using System.Text.Json.Serialization;

namespace GARNODOR.Core.Reporting;

/// <summary>
/// The built-in reports, shared by the unattended report runner and the schedule
/// preferences editor so both agree on what each type means.
/// </summary>
public static class ReportTypes
{
    public const string PipelineVelocity = "PipelineVelocity";
    public const string SalesRepPerformance = "SalesRepPerformance";
    public const string WonLostMonthlyTrend = "WonLostMonthlyTrend";
    public const string CampaignPerformance = "CampaignPerformance";
    public const string RepProductivity = "RepProductivity";
    public const string DataCompleteness = "DataCompleteness";
    public const string SourceChannel = "SourceChannel";
    public const string FollowUpCompliance = "FollowUpCompliance";
    public const string StaleBusinesses = "StaleBusinesses";

    public static string DisplayName(string reportType)
    {
        // An unknown type falls back to its raw key, so a type without a case here still shows
        // something.
        return reportType switch
        {
            PipelineVelocity => "Pipeline Velocity",
            SalesRepPerformance => "Sales Rep Performance",
            WonLostMonthlyTrend => "Won/Lost Monthly Trend",
            CampaignPerformance => "Campaign Performance",
            RepProductivity => "Rep Productivity",
            DataCompleteness => "Data Completeness",
            SourceChannel => "Source & Channel Breakdown",
            FollowUpCompliance => "Follow-up Compliance",
            StaleBusinesses => "Stale Businesses",
            _ => reportType
        };
    }
}

/// <summary>
/// How often a report is emailed. Disabled exists so a schedule can be configured but paused
/// without losing its settings; it is also what a fresh install defaults to.
/// </summary>
public enum ScheduleFrequency
{
    /// <summary>
    /// Reordering members changes their numeric values; Disabled, at zero, is also the enum's
    /// default value.
    /// </summary>
    Disabled,
    Daily,
    Weekly,
    Monthly
}

/// <summary>
/// One report's delivery schedule. Times are local — the helper passes DateTime.Now — to keep
/// "Monday 8:00am" meaning what a person expects without timezone arithmetic.
/// </summary>
public sealed class ReportSchedule
{
    public string ReportType { get; set; } = "";

    /// <summary>
    /// A new schedule starts Disabled, that is paused, with the other fields already set.
    /// </summary>
    public ScheduleFrequency Frequency { get; set; } = ScheduleFrequency.Disabled;

    /// <summary>
    /// Hour in local time; the default 8 pairs with the Monday default below.
    /// </summary>
    public int HourOfDay { get; set; } = 8;

    public DayOfWeek DayOfWeek { get; set; } = DayOfWeek.Monday;

    /// <summary>1–28, so the day exists in every month; the editor caps the input to match.</summary>
    public int DayOfMonth { get; set; } = 1;

    public string DateRangePreset { get; set; } = "All Time";

    /// <summary>Set on each successful send, so the status grid can show "last sent".</summary>
    public DateTime? LastRunAtLocal { get; set; }
}

/// <summary>
/// The per-report scheduling table, persisted alongside the other local report settings.
/// </summary>
public sealed class ReportScheduleSettings
{
    public List<ReportSchedule> Schedules { get; set; } = new();

    /// <summary>One schedule per built-in report; callers edit the returned record in place.</summary>
    public ReportSchedule GetOrCreate(string reportType)
    {
        // Matched case-insensitively, so differently cased keys share one schedule; a new one
        // keeps the caller's casing.
        var existing = Schedules.FirstOrDefault(
            x => string.Equals(x.ReportType, reportType, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing;
        }

        var schedule = new ReportSchedule { ReportType = reportType };
        // The new schedule joins Schedules at once; saving the settings is left to the caller.
        Schedules.Add(schedule);
        return schedule;
    }
}

/// <summary>
/// One delivery attempt (or a batch sharing a run's Summary), appended by the helper so the
/// Reports tab can show what went out and when — locally, unlike the audit log.
/// </summary>
public sealed class ReportSendRecord
{
    public DateTime SentAtLocal { get; set; }

    public string ReportType { get; set; } = "";

    public string TriggeredBy { get; set; } = "";

    public List<string> Recipients { get; set; } = new();

    public string FileName { get; set; } = "";

    public bool Success { get; set; }

    public string? ErrorMessage { get; set; }

    public int RowCount { get; set; }

    /// <summary>
    /// Display-only properties are kept out of JSON, so the saved file holds just the raw fields.
    /// </summary>
    [JsonIgnore]
    public string RecipientsDisplay => Recipients.Count == 0
        ? ""
        : string.Join(", ", Recipients);

    [JsonIgnore]
    public string StatusDisplay => Success ? "Sent" : "Failed";
}

/// <summary>
/// The recent-send list, capped by the writer so the file stays small enough to load whole.
/// </summary>
public sealed class ReportSendHistory
{
    public List<ReportSendRecord> Records { get; set; } = new();
}
