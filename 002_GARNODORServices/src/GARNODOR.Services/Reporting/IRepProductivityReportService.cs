/*
 * Returns rep productivity report rows over an optional UTC date range.
 */
namespace GARNODOR.Services.Reporting;

public interface IRepProductivityReportService
{
    Task<IReadOnlyList<RepProductivityRow>> GetRowsAsync(
        DateTime? fromUtc,
        DateTime? toUtc,
        CancellationToken cancellationToken = default);
}
