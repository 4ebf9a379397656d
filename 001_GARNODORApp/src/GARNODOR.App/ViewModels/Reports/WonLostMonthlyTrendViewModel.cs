/*
 * Supplies the won/lost monthly trend report to the shared report base: its name, file prefix,
 * date-range query and export columns. The status message is left to the base. A schedule view
 * model is built with SendNowAsync as its manual-send callback. InitializeAsync loads the date
 * filter before the schedule.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GARNODOR.App.Commands;
using GARNODOR.App.Services;
using GARNODOR.Services.Export;
using GARNODOR.Services.Reporting;
using GARNODOR.Services.Settings;

namespace GARNODOR.App.ViewModels.Reports;

public sealed class WonLostMonthlyTrendViewModel : ReportViewModelBase<WonLostMonthlyTrendRow>
{
    private readonly IWonLostMonthlyTrendReportService reportService;
    private readonly IReportEmailSenderService reportEmailSenderService;

    public WonLostMonthlyTrendViewModel(
        IWonLostMonthlyTrendReportService reportService,
        IDataExportService dataExportService,
        IReportScheduleSettingsService scheduleService,
        IUserPreferencesService userPreferencesService,
        IReportSendHistoryService sendHistoryService,
        IReportEmailSenderService reportEmailSenderService,
        IApplicationDialogService dialogs)
        : base(dataExportService, userPreferencesService, "WonLostMonthlyTrend", dialogs)
    {
        this.reportService = reportService;
        this.reportEmailSenderService = reportEmailSenderService;
        Schedule = new ReportScheduleViewModel(
            "WonLostMonthlyTrend",
            ReportDisplayName,
            scheduleService,
            userPreferencesService,
            sendHistoryService,
            SendNowAsync,
            dialogs);
    }

    public ReportScheduleViewModel Schedule { get; }

    protected override string ReportDisplayName => "Won/Lost Monthly Trend";

    protected override string ReportFileNamePrefix => "won-lost-monthly-trend-report";

    /// <summary>
    /// The only inputs to the query are the optional from and to dates and the token.
    /// </summary>
    protected override Task<IReadOnlyList<WonLostMonthlyTrendRow>> QueryAsync(DateTime? from, DateTime? to, CancellationToken cancellationToken)
        => reportService.GetRowsAsync(from, to, cancellationToken);

    protected override IReadOnlyList<ExportColumn<WonLostMonthlyTrendRow>> BuildExportColumns()
        => WonLostMonthlyTrendExportColumns.All;

    public override async Task InitializeAsync()
    {
        await Filter.LoadAsync();
        await Schedule.LoadAsync();
    }

    /// <summary>
    /// Queries afresh with the filter's current dates instead of using the loaded Rows, and sends
    /// the result with the same export columns as the screen export.
    /// </summary>
    private async Task SendNowAsync()
    {
        IReadOnlyList<WonLostMonthlyTrendRow> rows = await reportService.GetRowsAsync(Filter.FromDate, Filter.ToDate);
        ReportSendResult result = await reportEmailSenderService.SendReportAsync(
            "WonLostMonthlyTrend",
            ReportDisplayName,
            ReportFileNamePrefix,
            rows,
            WonLostMonthlyTrendExportColumns.All,
            triggeredBy: "Manual",
            dateRangeDescription: Filter.DescribeSelectedRange());

        // On success this shows how many recipients were sent to. On failure it falls back to a
        // generic message when the service gives no error text.
        Schedule.ScheduleStatusMessage = result.Success
            ? $"Sent just now to {result.Recipients.Count} recipient(s)."
            : result.ErrorMessage ?? "The report could not be sent.";
    }
}
