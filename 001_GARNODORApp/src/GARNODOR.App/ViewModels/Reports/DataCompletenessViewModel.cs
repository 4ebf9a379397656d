/*
 * Fills the Data Completeness report grid and its summary line. QueryAsync and BuildExportColumns
 * hand the base class the service query and the export columns. OnRowsLoadedAsync compares the
 * loaded row count with the total number of businesses in the same range and turns the two into a
 * percentage. The constructor builds a ReportScheduleViewModel with SendNowAsync as its send-now
 * callback. InitializeAsync restores the filter's saved range before loading the schedule.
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
/// Backs the Data Completeness report --
/// businesses missing email, phone, or website data, alongside a summary line
/// showing how many businesses in the date range have an incomplete record.
/// </summary>
public sealed class DataCompletenessViewModel : ReportViewModelBase<DataCompletenessRow>
{
    private readonly IDataCompletenessReportService reportService;
    private readonly IReportEmailSenderService reportEmailSenderService;

    public DataCompletenessViewModel(
        IDataCompletenessReportService reportService,
        IDataExportService dataExportService,
        IReportScheduleSettingsService scheduleService,
        IUserPreferencesService userPreferencesService,
        IReportSendHistoryService sendHistoryService,
        IReportEmailSenderService reportEmailSenderService,
        IApplicationDialogService dialogs)
        : base(dataExportService, userPreferencesService, reportType: "DataCompleteness", dialogs)
    {
        this.reportService = reportService;
        this.reportEmailSenderService = reportEmailSenderService;

        // The same "DataCompleteness" key goes to the base constructor, to this schedule and to
        // SendReportAsync in SendNowAsync; keep all three identical so they refer to the same
        // report.
        Schedule = new ReportScheduleViewModel(
            "DataCompleteness", ReportDisplayName, scheduleService, userPreferencesService,
            sendHistoryService, SendNowAsync, dialogs);
    }

    public ReportScheduleViewModel Schedule { get; }

    protected override string ReportDisplayName => "Data Completeness";

    protected override string ReportFileNamePrefix => "data-completeness-report";

    protected override Task<IReadOnlyList<DataCompletenessRow>> QueryAsync(
        DateTime? from, DateTime? to, CancellationToken cancellationToken)
        => reportService.GetRowsAsync(from, to, cancellationToken);

    protected override IReadOnlyList<ExportColumn<DataCompletenessRow>> BuildExportColumns()
        => DataCompletenessExportColumns.All;

    protected override async Task OnRowsLoadedAsync(CancellationToken cancellationToken)
    {
        // Counts every business in the filter's current range, incomplete or not. This is the
        // denominator for the percentage below.
        var totalBusinesses = await reportService.GetTotalBusinessCountAsync(
            Filter.FromDate, Filter.ToDate, cancellationToken);

        // Guards the division below: with no businesses the ratio would come out as NaN or
        // infinity. A plain message is shown instead and no percentage is computed.
        if (totalBusinesses == 0)
        {
            StatusMessage = "No businesses in this date range.";
            return;
        }

        // Each row is one business missing at least one of email, phone or website, so the row
        // count is the incomplete count. Example: 37 rows out of 250 businesses gives 37 / 250 *
        // 100 = 14.8, rounded to one decimal and shown as "37 of 250 businesses (14.8%)".
        var incomplete = Rows.Count;
        var pct = Math.Round((double)incomplete / totalBusinesses * 100, 1);
        StatusMessage = incomplete == 0
            ? $"All {totalBusinesses:N0} business(es) in this range have email, phone, and website on file."
            : $"{incomplete:N0} of {totalBusinesses:N0} businesses ({pct:N1}%) are missing at least one of email, phone, or website.";
    }

    public override async Task InitializeAsync()
    {
        await Filter.LoadAsync();
        await Schedule.LoadAsync();
    }

    /// <summary>
    /// Sends this report's email immediately.
    /// </summary>
    private async Task SendNowAsync()
    {
        // Re-queries with the filter's dates as they stand at send time, without a cancellation
        // token, rather than reusing the rows already in the grid.
        var rows = await reportService.GetRowsAsync(Filter.FromDate, Filter.ToDate);
        var result = await reportEmailSenderService.SendReportAsync(
            "DataCompleteness", ReportDisplayName, ReportFileNamePrefix,
            rows, DataCompletenessExportColumns.All, "Manual", Filter.DescribeSelectedRange());
        // A failed send with no error message falls back to a generic line. The outcome is written
        // to the schedule panel, not to the report's StatusMessage.
        Schedule.ScheduleStatusMessage = result.Success
            ? $"Sent just now to {result.Recipients.Count} recipient(s)."
            : result.ErrorMessage ?? "The report could not be sent.";
    }
}
