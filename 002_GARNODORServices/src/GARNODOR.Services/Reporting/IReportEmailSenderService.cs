/*
 * Emails a report built from typed rows and export columns, with who triggered it and a readable
 * date range, and returns the send result.
 */
using GARNODOR.Services.Export;

namespace GARNODOR.Services.Reporting;

public interface IReportEmailSenderService
{
    Task<ReportSendResult> SendReportAsync<TRow>(
        string reportType,
        string reportDisplayName,
        string fileNamePrefix,
        IReadOnlyList<TRow> rows,
        IReadOnlyList<ExportColumn<TRow>> columns,
        string triggeredBy,
        string dateRangeDescription,
        CancellationToken cancellationToken = default);
}
