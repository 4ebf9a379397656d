/*
 * Returns pipeline velocity report rows over an optional UTC date range.
 */
namespace GARNODOR.Services.Reporting;

public interface IPipelineVelocityReportService
{
    Task<IReadOnlyList<PipelineVelocityRow>> GetRowsAsync(
        DateTime? fromUtc,
        DateTime? toUtc,
        CancellationToken cancellationToken = default);
}
