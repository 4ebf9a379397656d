/*
 * Runs the Follow-up Compliance report. QueryAsync forwards the filter's date range to the report
 * service, and BuildExportColumns supplies the fixed column set used for CSV or Excel export. The
 * constructor wires a ReportScheduleViewModel whose send-now action is SendNowAsync, which
 * re-queries and emails the rows with those same columns. InitializeAsync restores the saved
 * filter before loading the schedule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GARNODOR.App.Services;
using GARNODOR.Services.Export;
using GARNODOR.Services.Reporting;
using GARNODOR.Services.Settings;

namespace GARNODOR.App.ViewModels.Reports;

/// <summary>
/// Backs the Follow-up Compliance report -- one row per sales-pipeline
/// activity that carried a FollowUpDate, showing whether that follow-up
/// happened on time, happened late, or was still outstanding as of today.
/// </summary>
public sealed class FollowUpComplianceViewModel : ReportViewModelBase<FollowUpComplianceRow>
{
    private readonly IFollowUpComplianceReportService reportService;
    private readonly IReportEmailSenderService reportEmailSenderService;

    public FollowUpComplianceViewModel(
        IFollowUpComplianceReportService reportService,
        IDataExportService dataExportService,
        IReportScheduleSettingsService scheduleService,
        IUserPreferencesService userPreferencesService,
        IReportSendHistoryService sendHistoryService,
        IReportEmailSenderService reportEmailSenderService,
        IApplicationDialogService dialogs)
        : base(dataExportService, userPreferencesService, reportType: "FollowUpCompliance", dialogs)
    {
        this.reportService = reportService;
        this.reportEmailSenderService = reportEmailSenderService;

        // SendNowAsync is passed as a delegate, so the schedule panel triggers the manual send.
        // The "FollowUpCompliance" key must match the one given to the base constructor and to
        // SendReportAsync.
        Schedule = new ReportScheduleViewModel(
            "FollowUpCompliance", ReportDisplayName, scheduleService, userPreferencesService,
            sendHistoryService, SendNowAsync, dialogs);
    }

    public ReportScheduleViewModel Schedule { get; }

    protected override string ReportDisplayName => "Follow-up Compliance";

    protected override string ReportFileNamePrefix => "follow-up-compliance-report";

    protected override Task<IReadOnlyList<FollowUpComplianceRow>> QueryAsync(
        DateTime? from, DateTime? to, CancellationToken cancellationToken)
        => reportService.GetRowsAsync(from, to, cancellationToken);

    protected override IReadOnlyList<ExportColumn<FollowUpComplianceRow>> BuildExportColumns()
        => FollowUpComplianceExportColumns.All;

    public override async Task InitializeAsync()
    {
        // The two loads run one after the other: the saved date range first, then the schedule
        // settings.
        await Filter.LoadAsync();
        await Schedule.LoadAsync();
    }

    /// <summary>
    /// Sends this report's email immediately.
    /// </summary>
    private async Task SendNowAsync()
    {
        // Uses the filter's current dates and no cancellation token, so the emailed rows can
        // differ from the grid if the range changed since the last refresh.
        var rows = await reportService.GetRowsAsync(Filter.FromDate, Filter.ToDate);
        var result = await reportEmailSenderService.SendReportAsync(
            "FollowUpCompliance", ReportDisplayName, ReportFileNamePrefix,
            rows, FollowUpComplianceExportColumns.All, "Manual", Filter.DescribeSelectedRange());
        // When the send fails and ErrorMessage is null, a generic message is shown instead.
        Schedule.ScheduleStatusMessage = result.Success
            ? $"Sent just now to {result.Recipients.Count} recipient(s)."
            : result.ErrorMessage ?? "The report could not be sent.";
    }
}
