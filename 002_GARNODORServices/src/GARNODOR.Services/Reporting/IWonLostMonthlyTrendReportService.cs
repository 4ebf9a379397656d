namespace GARNODOR.Services.Reporting;

/// <summary>
/// IDEA #23 — Monthly trend of won vs. lost leads.
/// </summary>
public interface IWonLostMonthlyTrendReportService
{
    /// <summary>
    /// Returns one row per month within [fromUtc, toUtc] that has at
    /// least one decided (won or lost) lead created inside the window.
    /// Empty months are not emitted — a chart that wants a contiguous
    /// X axis should densify on the client.
    /// </summary>
    Task<IReadOnlyList<WonLostMonthlyTrendRow>> GetRowsAsync(
        DateTime? fromUtc, DateTime? toUtc, CancellationToken cancellationToken = default);
}
