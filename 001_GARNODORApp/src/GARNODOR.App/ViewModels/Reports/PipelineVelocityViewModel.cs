/*
 * Runs the Pipeline Velocity report and lets the user jump from a row to the business behind it.
 * QueryAsync passes the filter's dates to the report service. SendNowAsync, handed to the schedule
 * panel, re-queries the rows and emails them with the export columns. RequestOpenBusinessAsync
 * looks the business up through IBusinessService. It then either warns that the business is gone
 * or raises OpenBusinessRequested with the loaded entity for a listener to open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GARNODOR.App.Services;
using GARNODOR.Core.Entities;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.Export;
using GARNODOR.Services.Reporting;
using GARNODOR.Services.Settings;

namespace GARNODOR.App.ViewModels.Reports;

/// <summary>
/// Backs the Pipeline Velocity report -- one row per business
/// in the date range, showing how long it's been sitting in its current
/// sales-pipeline state (<see cref="PipelineVelocityRow.DaysInCurrentState"/>,
/// <see cref="PipelineVelocityRow.EstimatedDaysToClose"/>).
/// </summary>
public sealed class PipelineVelocityViewModel : ReportViewModelBase<PipelineVelocityRow>
{
    private readonly IPipelineVelocityReportService reportService;
    private readonly IReportEmailSenderService reportEmailSenderService;
    private readonly IBusinessService businessService;
    /// <summary>
    /// Kept here as well as passed to the base constructor, because RequestOpenBusinessAsync shows
    /// its own warning dialog.
    /// </summary>
    private readonly IApplicationDialogService dialogs;

    public PipelineVelocityViewModel(
        IPipelineVelocityReportService reportService,
        IDataExportService dataExportService,
        IReportScheduleSettingsService scheduleService,
        IUserPreferencesService userPreferencesService,
        IReportSendHistoryService sendHistoryService,
        IReportEmailSenderService reportEmailSenderService,
        IBusinessService businessService,
        IApplicationDialogService dialogs)
        : base(dataExportService, userPreferencesService, reportType: "PipelineVelocity", dialogs)
    {
        this.reportService = reportService;
        this.reportEmailSenderService = reportEmailSenderService;
        this.businessService = businessService;
        this.dialogs = dialogs;

        // Same "PipelineVelocity" key as the base constructor and the SendReportAsync call; keep
        // the three identical.
        Schedule = new ReportScheduleViewModel(
            "PipelineVelocity", ReportDisplayName, scheduleService, userPreferencesService,
            sendHistoryService, SendNowAsync, dialogs);
    }

    public ReportScheduleViewModel Schedule { get; }

    /// <summary>
    /// Raised when the user asks to open the business behind a row.
    /// </summary>
    public event Action<Business>? OpenBusinessRequested;

    /// <summary>
    /// Loads the business fresh by id instead of using row data, so a business deleted since the
    /// report ran is caught here. Runs without a busy indicator or cancellation token.
    /// </summary>
    public async Task RequestOpenBusinessAsync(int businessId)
    {
        var business = await businessService.GetByIdAsync(businessId);
        // A missing business ends with a warning dialog and no event is raised.
        if (business is null)
        {
            await dialogs.ShowWarningAsync("Business Not Found", "This business could not be found -- it may have been deleted.");
            return;
        }
        // With no subscriber, the null-conditional invoke does nothing and the request is silently
        // dropped.
        OpenBusinessRequested?.Invoke(business);
    }

    protected override string ReportDisplayName => "Pipeline Velocity";

    protected override string ReportFileNamePrefix => "pipeline-velocity-report";

    protected override Task<IReadOnlyList<PipelineVelocityRow>> QueryAsync(
        DateTime? from, DateTime? to, CancellationToken cancellationToken)
        => reportService.GetRowsAsync(from, to, cancellationToken);

    protected override IReadOnlyList<ExportColumn<PipelineVelocityRow>> BuildExportColumns()
        => PipelineVelocityExportColumns.All;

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
        // Re-queries with the filter's current dates and no cancellation token rather than reusing
        // the displayed rows.
        var rows = await reportService.GetRowsAsync(Filter.FromDate, Filter.ToDate);
        var result = await reportEmailSenderService.SendReportAsync(
            "PipelineVelocity", ReportDisplayName, ReportFileNamePrefix,
            rows, PipelineVelocityExportColumns.All, "Manual", Filter.DescribeSelectedRange());
        // A failed send with a null ErrorMessage shows a generic line on the schedule panel.
        Schedule.ScheduleStatusMessage = result.Success
            ? $"Sent just now to {result.Recipients.Count} recipient(s)."
            : result.ErrorMessage ?? "The report could not be sent.";
    }
}
