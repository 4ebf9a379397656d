/*
 * Hosts the Source & Channel Breakdown report on the shared report base. Rows come from the
 * source-channel report service and are paged and exported by the base. A schedule panel keyed
 * "SourceChannel" keeps delivery settings and send history. When the user sends manually, that
 * panel calls SendNowAsync here, which re-queries the current filter range and emails the rows
 * with the same export columns.
 */
using GARNODOR.App.Services;
using GARNODOR.Services.Export;
using GARNODOR.Services.Reporting;
using GARNODOR.Services.Settings;

namespace GARNODOR.App.ViewModels.Reports;

public sealed class SourceChannelViewModel : ReportViewModelBase<SourceChannelRow>
{
    private readonly ISourceChannelReportService reportService;
    private readonly IReportEmailSenderService reportEmailSenderService;

    public SourceChannelViewModel(
        ISourceChannelReportService reportService,
        IDataExportService dataExportService,
        IReportScheduleSettingsService scheduleService,
        IUserPreferencesService userPreferencesService,
        IReportSendHistoryService sendHistoryService,
        IReportEmailSenderService reportEmailSenderService,
        IApplicationDialogService dialogs)
        : base(dataExportService, userPreferencesService, "SourceChannel", dialogs)
    {
        this.reportService = reportService;
        this.reportEmailSenderService = reportEmailSenderService;

        // The schedule holds SendNowAsync as its delegate and calls it only after confirming that
        // recipients are configured.
        Schedule = new ReportScheduleViewModel(
            reportType: "SourceChannel",
            reportDisplayName: ReportDisplayName,
            scheduleService: scheduleService,
            userPreferencesService: userPreferencesService,
            sendHistoryService: sendHistoryService,
            sendNow: SendNowAsync,
            dialogs: dialogs);
    }

    public ReportScheduleViewModel Schedule { get; }

    protected override string ReportDisplayName => "Source & Channel Breakdown";

    protected override string ReportFileNamePrefix => "source-channel-report";

    protected override Task<IReadOnlyList<SourceChannelRow>> QueryAsync(DateTime? from, DateTime? to, CancellationToken cancellationToken)
        => reportService.GetRowsAsync(from, to, cancellationToken);

    protected override IReadOnlyList<ExportColumn<SourceChannelRow>> BuildExportColumns() => SourceChannelExportColumns.All;

    public override async Task InitializeAsync()
    {
        // Order matters: the filter loads before the schedule, and the base runs this whole method
        // before its first query, so the query uses the loaded dates.
        await Filter.LoadAsync().ConfigureAwait(true);
        await Schedule.LoadAsync().ConfigureAwait(true);
    }

    private async Task SendNowAsync()
    {
        // Fetches rows for the current filter dates rather than reusing Rows, so the mailed data
        // does not depend on the last Run.
        var rows = await reportService.GetRowsAsync(Filter.FromDate, Filter.ToDate).ConfigureAwait(true);
        var result = await reportEmailSenderService.SendReportAsync(
            reportType: "SourceChannel",
            reportDisplayName: ReportDisplayName,
            fileNamePrefix: ReportFileNamePrefix,
            rows: rows,
            columns: SourceChannelExportColumns.All,
            triggeredBy: "Manual",
            dateRangeDescription: Filter.DescribeSelectedRange()).ConfigureAwait(true);

        // Writes the result to the schedule's status line: the recipient count on success, else
        // the service's message or a generic failure line.
        Schedule.ScheduleStatusMessage = result.Success
            ? $"Sent just now to {result.Recipients.Count} recipient(s)."
            : result.ErrorMessage ?? "The report could not be sent.";
    }
}
