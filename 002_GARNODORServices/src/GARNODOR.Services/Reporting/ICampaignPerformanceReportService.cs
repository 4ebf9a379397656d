/*
 * Returns campaign performance report rows over an optional UTC date range.
 */
namespace GARNODOR.Services.Reporting;

public interface ICampaignPerformanceReportService
{
    Task<IReadOnlyList<CampaignPerformanceRow>> GetRowsAsync(
        DateTime? fromUtc,
        DateTime? toUtc,
        CancellationToken cancellationToken = default);
}
