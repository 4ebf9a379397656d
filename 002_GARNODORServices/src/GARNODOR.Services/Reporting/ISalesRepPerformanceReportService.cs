/*
 * Returns sales rep performance report rows over an optional UTC date range.
 */
namespace GARNODOR.Services.Reporting;

public interface ISalesRepPerformanceReportService
{
    Task<IReadOnlyList<SalesRepPerformanceRow>> GetRowsAsync(
        DateTime? fromUtc,
        DateTime? toUtc,
        CancellationToken cancellationToken = default);
}
