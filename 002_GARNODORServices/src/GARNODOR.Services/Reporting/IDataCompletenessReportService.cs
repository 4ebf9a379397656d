/*
 * Returns data completeness report rows and the total business count, each over an optional UTC
 * date range.
 */
namespace GARNODOR.Services.Reporting;

public interface IDataCompletenessReportService
{
    Task<IReadOnlyList<DataCompletenessRow>> GetRowsAsync(
        DateTime? fromUtc,
        DateTime? toUtc,
        CancellationToken cancellationToken = default);

    Task<int> GetTotalBusinessCountAsync(
        DateTime? fromUtc,
        DateTime? toUtc,
        CancellationToken cancellationToken = default);
}
