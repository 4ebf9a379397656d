/*
 * Appends report send records and reads recent history, optionally for one report type, 25 records
 * by default.
 */
using GARNODOR.Core.Reporting;

namespace GARNODOR.Services.Reporting;

public interface IReportSendHistoryService
{
    Task AppendAsync(ReportSendRecord record, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ReportSendRecord>> GetHistoryAsync(
        string? reportType = null,
        int take = 25,
        CancellationToken cancellationToken = default);
}
