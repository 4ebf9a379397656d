namespace GARNODOR.Services.Reporting;

/// <summary>
/// IDEA #19 — Reports the win lead conversion rate broken down by source /
/// referral channel. Reads the new Leads.SourceChannel column.
/// </summary>
/// <remarks>
/// The conversion rate is won / (won + lost) over leads whose Stage is
/// 'won' or 'lost'. Leads that are still active (new / contacted / demo)
/// are excluded from the denominator because counting them would bias the
/// rate downward — these conversations are still in flight. Leads with an
/// empty SourceChannel are bucketed under "Unknown".
/// </remarks>
public interface ISourceChannelReportService
{
    /// <summary>
    /// Returns one row per distinct SourceChannel value, filtered by the
    /// creation window [fromUtc, toUtc]. Conversion rate is computed only
    /// over decided (won/lost) leads inside that window.
    /// </summary>
    Task<IReadOnlyList<SourceChannelRow>> GetRowsAsync(
        DateTime? fromUtc, DateTime? toUtc, CancellationToken cancellationToken = default);
}
