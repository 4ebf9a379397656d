/*
 * Supplies the stale-businesses report to the shared report base: its name, file prefix, query,
 * export columns and status message, plus an idle-days threshold. The threshold is passed to every
 * query and to manual sends. The schedule view model receives SendNowAsync as its manual-send
 * callback. InitializeAsync loads the filter before the schedule.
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

public sealed class StaleBusinessesViewModel : ReportViewModelBase<StaleBusinessesRow>
{
    private readonly IStaleBusinessesReportService reportService;
    private readonly IReportEmailSenderService reportEmailSenderService;
    /// <summary>
    /// Defaults to 30. Changing it does not re-query; the new value is used by the next query or
    /// send, and nothing limits it to StaleAfterDaysOptions.
    /// </summary>
    private int staleAfterDays = 30;

    public IReadOnlyList<int> StaleAfterDaysOptions { get; } = new[] { 30, 60, 90, 180 };

    public StaleBusinessesViewModel(
        IStaleBusinessesReportService reportService,
        IDataExportService dataExportService,
        IReportScheduleSettingsService scheduleService,
        IUserPreferencesService userPreferencesService,
        IReportSendHistoryService sendHistoryService,
        IReportEmailSenderService reportEmailSenderService,
        IApplicationDialogService dialogs)
        : base(dataExportService, userPreferencesService, "StaleBusinesses", dialogs)
    {
        this.reportService = reportService;
        this.reportEmailSenderService = reportEmailSenderService;
        Schedule = new ReportScheduleViewModel(
            "StaleBusinesses",
            ReportDisplayName,
            scheduleService,
            userPreferencesService,
            sendHistoryService,
            SendNowAsync,
            dialogs);
    }

    public ReportScheduleViewModel Schedule { get; }

    public int StaleAfterDays
    {
        get => staleAfterDays;
        set => SetProperty(ref staleAfterDays, value);
    }

    protected override string ReportDisplayName => "Stale Businesses";

    protected override string ReportFileNamePrefix => "stale-businesses-report";

    protected override Task<IReadOnlyList<StaleBusinessesRow>> QueryAsync(DateTime? from, DateTime? to, CancellationToken cancellationToken)
        => reportService.GetRowsAsync(from, to, StaleAfterDays, cancellationToken);

    protected override IReadOnlyList<ExportColumn<StaleBusinessesRow>> BuildExportColumns()
        => StaleBusinessesExportColumns.All;

    /// <summary>
    /// With no rows and a threshold of 60, for example, the message reads "No businesses idle 60+
    /// days in this range."
    /// </summary>
    protected override Task OnRowsLoadedAsync(CancellationToken cancellationToken)
    {
        StatusMessage = Rows.Count == 0
            ? $"No businesses idle {StaleAfterDays}+ days in this range."
            : $"{Rows.Count:N0} business(es) idle {StaleAfterDays}+ days.";
        return Task.CompletedTask;
    }

    public override async Task InitializeAsync()
    {
        await Filter.LoadAsync();
        await Schedule.LoadAsync();
    }

    /// <summary>
    /// Re-queries with the filter's current dates and threshold rather than reusing the loaded
    /// Rows, and passes no cancellation token.
    /// </summary>
    private async Task SendNowAsync()
    {
        IReadOnlyList<StaleBusinessesRow> rows = await reportService.GetRowsAsync(Filter.FromDate, Filter.ToDate, StaleAfterDays);
        ReportSendResult result = await reportEmailSenderService.SendReportAsync(
            "StaleBusinesses",
            ReportDisplayName,
            ReportFileNamePrefix,
            rows,
            StaleBusinessesExportColumns.All,
            triggeredBy: "Manual",
            dateRangeDescription: Filter.DescribeSelectedRange());

        // The recipient count is shown on success. On failure the service's error is shown, or a
        // generic message when it is null.
        Schedule.ScheduleStatusMessage = result.Success
            ? $"Sent just now to {result.Recipients.Count} recipient(s)."
            : result.ErrorMessage ?? "The report could not be sent.";
    }
}
