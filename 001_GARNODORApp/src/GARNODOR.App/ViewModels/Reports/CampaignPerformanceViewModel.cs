using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GARNODOR.App.Services;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;
using GARNODOR.Services.Export;
using GARNODOR.Services.Marketing.Email;
using GARNODOR.Services.Reporting;
using GARNODOR.Services.Settings;

namespace GARNODOR.App.ViewModels.Reports;

/// <summary>
/// Backs the Campaign Performance report -- one row per email campaign in the
/// selected date range, with totals, unique open/click counts, rates, and
/// bounces/unsubscribes. Clicking a row drills down into that campaign
/// (<see cref="CampaignDetailData"/>).
/// </summary>
public sealed class CampaignPerformanceViewModel : ReportViewModelBase<CampaignPerformanceRow>
{
    private readonly ICampaignPerformanceReportService reportService;
    private readonly IReportEmailSenderService reportEmailSenderService;
    private readonly IBulkEmailService bulkEmailService;

    public CampaignPerformanceViewModel(
        ICampaignPerformanceReportService reportService,
        IDataExportService dataExportService,
        IReportScheduleSettingsService scheduleService,
        IUserPreferencesService userPreferencesService,
        IReportSendHistoryService sendHistoryService,
        IReportEmailSenderService reportEmailSenderService,
        IBulkEmailService bulkEmailService,
        IApplicationDialogService dialogs)
        : base(dataExportService, userPreferencesService, reportType: "CampaignPerformance", dialogs)
    {
        this.reportService = reportService;
        this.reportEmailSenderService = reportEmailSenderService;
        this.bulkEmailService = bulkEmailService;

        // Schedule is built after the base constructor has run. SendNowAsync is its manual-send
        // callback, so "send now" uses this report's query and columns.
        Schedule = new ReportScheduleViewModel(
            "CampaignPerformance", ReportDisplayName, scheduleService, userPreferencesService,
            sendHistoryService, SendNowAsync, dialogs);
    }

    public ReportScheduleViewModel Schedule { get; }

    protected override string ReportDisplayName => "Campaign Performance";

    protected override string ReportFileNamePrefix => "campaign-performance-report";

    protected override Task<IReadOnlyList<CampaignPerformanceRow>> QueryAsync(
        DateTime? from, DateTime? to, CancellationToken cancellationToken)
        => reportService.GetRowsAsync(from, to, cancellationToken);

    protected override IReadOnlyList<ExportColumn<CampaignPerformanceRow>> BuildExportColumns()
        => CampaignPerformanceExportColumns.All;

    public override async Task InitializeAsync()
    {
        // The loads run in order. If Filter.LoadAsync throws, Schedule.LoadAsync is skipped.
        await Filter.LoadAsync();
        await Schedule.LoadAsync();
    }

    /// <summary>
    /// Sends the report email immediately, with "Manual" as the trigger for the
    /// send-history log.
    /// </summary>
    private async Task SendNowAsync()
    {
        // This re-queries with the filter's current dates instead of reusing the loaded Rows, so
        // the email covers the selected range even if the grid was never refreshed. It runs
        // outside ExecuteBusyAsync, so no busy message or token applies.
        var rows = await reportService.GetRowsAsync(Filter.FromDate, Filter.ToDate);
        var result = await reportEmailSenderService.SendReportAsync(
            "CampaignPerformance", ReportDisplayName, ReportFileNamePrefix,
            rows, CampaignPerformanceExportColumns.All, "Manual", Filter.DescribeSelectedRange());
        // A failed send with no ErrorMessage still shows a generic message.
        Schedule.ScheduleStatusMessage = result.Success
            ? $"Sent just now to {result.Recipients.Count} recipient(s)."
            : result.ErrorMessage ?? "The report could not be sent.";
    }

    /// <summary>
    /// Loads the campaign-detail drill-down -- campaign settings, per-recipient list,
    /// and open events -- for the row the user clicked. Returns null if the campaign
    /// can't be found.
    /// </summary>
    public async Task<CampaignDetailData?> LoadCampaignDetailAsync(int campaignId)
    {
        // The lambda assigns this. It stays null when the campaign lookup returns null.
        CampaignDetailData? result = null;
        await ExecuteBusyAsync("Loading campaign detail...", async token =>
        {
            var campaign = await bulkEmailService.GetCampaignByIdAsync(campaignId, token);
            // Returning early skips the recipient and open-event queries for a missing campaign.
            // The caller receives null.
            if (campaign is null) return;

            // Both lists are fetched one after another with the same busy token.
            var recipients = await bulkEmailService.GetRecipientsAsync(campaignId, token);
            var openEvents = await bulkEmailService.GetOpenEventsAsync(campaignId, token);
            result = new CampaignDetailData(campaign, recipients, openEvents);
        });
        return result;
    }
}

/// <summary>
/// Everything the Campaign Performance drill-down view needs about one campaign --
/// settings, recipient list, and engagement history.
/// </summary>
public sealed class CampaignDetailData
{
    /// <summary>
    /// The lists are stored as the references passed in, with no copy.
    /// </summary>
    public CampaignDetailData(
        EmailCampaign campaign,
        List<EmailCampaignRecipient> recipients,
        List<EmailOpenEvent> openEvents)
    {
        Campaign = campaign;
        Recipients = recipients;
        OpenEvents = openEvents;
    }

    public EmailCampaign Campaign { get; }
    public List<EmailCampaignRecipient> Recipients { get; }
    public List<EmailOpenEvent> OpenEvents { get; }
}
