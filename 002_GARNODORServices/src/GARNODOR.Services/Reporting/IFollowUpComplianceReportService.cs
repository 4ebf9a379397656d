/*
 * Returns follow-up compliance report rows over an optional UTC date range.
 */
namespace GARNODOR.Services.Reporting;

public interface IFollowUpComplianceReportService
{
    Task<IReadOnlyList<FollowUpComplianceRow>> GetRowsAsync(
        DateTime? fromUtc,
        DateTime? toUtc,
        CancellationToken cancellationToken = default);
}
