using GARNODOR.Services.Export;

namespace GARNODOR.Services.Reporting;

/// <summary>
/// Column definitions for the Follow-Up Compliance report — the per-owner summary (not the raw follow-up
/// list), so the columns describe an owner's counts and rates rather than individual tasks.
/// </summary>
public static class FollowUpComplianceExportColumns
{
    /// <summary>
    /// Every column the Follow-Up Compliance report can produce, in display order: the owner, the raw
    /// buckets, the overdue rollup, then the three computed rates.
    /// </summary>
    public static readonly IReadOnlyList<ExportColumn<FollowUpComplianceRow>> All = new List<ExportColumn<FollowUpComplianceRow>>
    {
        new("Owner", r => r.Owner),
        new("Total Due", r => r.TotalDue),
        new("Completed On Time", r => r.OnTimeCount),
        new("Completed Late", r => r.LateCount),
        new("Still Open, Overdue", r => r.StillOpenOverdueCount),
        new("Still Open, Not Yet Due", r => r.StillOpenNotDueCount),
        new("Overdue (Total)", r => r.OverdueCount),
        new("On-Time Rate", r => $"{r.OnTimeRate:N1}%"),
        new("Overdue Rate", r => $"{r.OverdueRate:N1}%"),
        new("Completion Rate", r => $"{r.CompletionRate:N1}%")
    };
}
