/*
 * Supplies the Rep Productivity report screen. The shared base runs the report service query,
 * pages the rows and exports them. An attached schedule view model handles stored delivery
 * settings, send history and manual sends. The same "RepProductivity" key goes to both the base
 * filter and the schedule. The schedule calls back into SendNowAsync here to email a fresh query
 * of the current filter range.
 */
using GARNODOR.App.Services;
using GARNODOR.Services.Export;
using GARNODOR.Services.Reporting;
using GARNODOR.Services.Settings;

namespace GARNODOR.App.ViewModels.Reports;

public sealed class RepProductivityViewModel : ReportViewModelBase<RepProductivityRow>
{
    private readonly IRepProductivityReportService reportService;
    private readonly IReportEmailSenderService reportEmailSenderService;

    public RepProductivityViewModel(
        IRepProductivityReportService reportService,
        IDataExportService dataExportService,
        IReportScheduleSettingsService scheduleService,
        IUserPreferencesService userPreferencesService,
        IReportSendHistoryService sendHistoryService,
        IReportEmailSenderService reportEmailSenderService,
        IApplicationDialogService dialogs)
        : base(dataExportService, userPreferencesService, "RepProductivity", dialogs)
    {
        this.reportService = reportService;
        this.reportEmailSenderService = reportEmailSenderService;

        // The schedule gets SendNowAsync as its send delegate. Its Send Now command checks that
        // recipients exist before it invokes the delegate.
        Schedule = new ReportScheduleViewModel(
            reportType: "RepProductivity",
            reportDisplayName: ReportDisplayName,
            scheduleService: scheduleService,
            userPreferencesService: userPreferencesService,
            sendHistoryService: sendHistoryService,
            sendNow: SendNowAsync,
            dialogs: dialogs);
    }

    public ReportScheduleViewModel Schedule { get; }

    protected override string ReportDisplayName => "Rep Productivity";

    protected override string ReportFileNamePrefix => "rep-productivity-report";

    protected override Task<IReadOnlyList<RepProductivityRow>> QueryAsync(DateTime? from, DateTime? to, CancellationToken cancellationToken)
        => reportService.GetRowsAsync(from, to, cancellationToken);

    protected override IReadOnlyList<ExportColumn<RepProductivityRow>> BuildExportColumns() => RepProductivityExportColumns.All;

    public override async Task InitializeAsync()
    {
        // The base LoadAsync runs this before the first query. The filter is loaded first, so
        // RunAsync and later sends read the loaded dates. Schedule.LoadAsync catches its own
        // errors, so a schedule failure does not block the report.
        await Filter.LoadAsync().ConfigureAwait(true);
        await Schedule.LoadAsync().ConfigureAwait(true);
    }

    private async Task SendNowAsync()
    {
        // Queries again instead of reusing the loaded Rows, so the email follows the current
        // filter dates even if the report was not rerun.
        var rows = await reportService.GetRowsAsync(Filter.FromDate, Filter.ToDate).ConfigureAwait(true);
        var result = await reportEmailSenderService.SendReportAsync(
            reportType: "RepProductivity",
            reportDisplayName: ReportDisplayName,
            fileNamePrefix: ReportFileNamePrefix,
            rows: rows,
            columns: RepProductivityExportColumns.All,
            triggeredBy: "Manual",
            dateRangeDescription: Filter.DescribeSelectedRange()).ConfigureAwait(true);

        // Success shows the recipient count; for example, three addresses give "Sent just now to 3
        // recipient(s).". Failure shows the service's error text, or a generic line when that is
        // null.
        Schedule.ScheduleStatusMessage = result.Success
            ? $"Sent just now to {result.Recipients.Count} recipient(s)."
            : result.ErrorMessage ?? "The report could not be sent.";
    }
}
