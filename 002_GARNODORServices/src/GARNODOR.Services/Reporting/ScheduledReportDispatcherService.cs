/*
 * Sends scheduled report emails in the background. A timer starts a check every minute. Each check
 * opens a fresh DI scope, loads the saved schedules and dispatches every schedule that
 * ReportScheduleCalculator reports as due at one shared timestamp. Dispatch picks a report service
 * by the schedule's ReportType string, fetches rows for the schedule's date-range preset and hands
 * them to the email sender with the matching column set. Outcomes go out through the two events,
 * each attempted schedule gets LastRunAtLocal stamped, and the settings are saved once per check;
 * a semaphore keeps checks from overlapping.
 */
using GARNODOR.Core.Reporting;
using GARNODOR.Services.Export;
using Microsoft.Extensions.DependencyInjection;

namespace GARNODOR.Services.Reporting;

public class ScheduledReportDispatcherService : IScheduledReportDispatcherService, IDisposable
{
    /// <summary>
    /// Period between timer ticks, so due schedules are looked for at one-minute granularity.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// A new scope is created per check, so the schedule settings service, report services and
    /// sender resolved from it live only for that check.
    /// </summary>
    private readonly IServiceScopeFactory scopeFactory;
    /// <summary>
    /// Single-slot gate taken without waiting in CheckOnceAsync, so a tick that fires while a check
    /// is still running does nothing. Example: a check that takes 90 seconds covers the tick at 60
    /// seconds, and that tick returns at once.
    /// </summary>
    private readonly SemaphoreSlim runGate = new(1, 1);
    /// <summary>
    /// Null while stopped; Start also uses it as the already-started flag.
    /// </summary>
    private Timer? timer;
    /// <summary>
    /// Lets Dispose run its cleanup only once.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// Raised with the report's display name after a schedule was sent successfully. It is raised
    /// from the timer-driven check rather than from the thread that called Start.
    /// </summary>
    public event Action<string>? ReportDispatched;
    /// <summary>
    /// Raised with the display name and the exception for any failure inside DispatchOneAsync,
    /// including an unknown report type or an unsuccessful send result.
    /// </summary>
    public event Action<string, Exception>? ReportDispatchFailed;

    public ScheduledReportDispatcherService(IServiceScopeFactory scopeFactory)
    {
        this.scopeFactory = scopeFactory;
    }

    /// <summary>
    /// The first check runs 20 seconds after Start, then once every CheckInterval. A second call
    /// while the timer exists is ignored.
    /// </summary>
    public void Start()
    {
        if (timer is not null)
            return;

        timer = new Timer(
            _ => _ = CheckOnceAsync(), null, TimeSpan.FromSeconds(20), CheckInterval);
    }

    /// <summary>
    /// Disposing the timer stops future ticks, but a check already in progress is not awaited.
    /// Start can be called again afterwards because the field is cleared.
    /// </summary>
    public void Stop()
    {
        timer?.Dispose();
        timer = null;
    }

    private async Task CheckOnceAsync()
    {
        // WaitAsync(0) returns false immediately when another check holds the gate, so overlapping
        // ticks are dropped, not queued.
        if (!await runGate.WaitAsync(0))
            return;

        try
        {
            // The scope is disposed when the pass ends, after all dispatches and the save.
            // DispatchOneAsync resolves its services from this same scope.
            using var scope = scopeFactory.CreateScope();
            var scheduleService = scope.ServiceProvider.GetRequiredService<IReportScheduleSettingsService>();

            ReportScheduleSettings scheduleSettings;
            // If the settings can't be loaded, the pass is abandoned with nothing sent and nothing
            // saved, and the next tick tries again.
            try { scheduleSettings = await scheduleService.LoadAsync(); }
            catch { return; }

            // One timestamp serves the whole pass: the due test and every LastRunAtLocal use it,
            // so schedules sent late in a long pass still record the tick time.
            var now = DateTime.Now;
            var due = scheduleSettings.Schedules.Where(s => ReportScheduleCalculator.IsDue(s, now)).ToList();
            // When nothing is due, the save is skipped as well.
            if (due.Count == 0)
                return;

            // Schedules run one after another, and a failure in one is caught without stopping the
            // rest.
            foreach (var schedule in due)
            {
                var displayName = ReportTypes.DisplayName(schedule.ReportType);
                try
                {
                    await DispatchOneAsync(scope.ServiceProvider, schedule, displayName);
                    // This is reached only after DispatchOneAsync returns, which means the sender
                    // reported success.
                    schedule.LastRunAtLocal = now;
                    ReportDispatched?.Invoke(displayName);
                }
                catch (Exception ex)
                {
                    // Mark it attempted either way so a failing report isn't retried every minute all day.
                    schedule.LastRunAtLocal = now;
                    ReportDispatchFailed?.Invoke(displayName, ex);
                }
            }

            // One save per pass persists the LastRunAtLocal stamps of every attempted schedule.
            // Save errors are swallowed and raise no event.
            try { await scheduleService.SaveAsync(scheduleSettings); }
            catch { /* best effort */ }
        }
        finally
        {
            // Released in finally so that an exception anywhere in the pass can't leave the gate
            // held and silence every later tick.
            runGate.Release();
        }
    }

    /// <summary>
    /// Resolves the schedule's date preset against today's local date and routes on the ReportType
    /// string to a per-report helper. It turns an unsuccessful ReportSendResult into an exception,
    /// so CheckOnceAsync handles send failures and thrown errors on one path.
    /// </summary>
    private static async Task DispatchOneAsync(
        IServiceProvider services, ReportSchedule schedule, string displayName)
    {
        var sender = services.GetRequiredService<IReportEmailSenderService>();
        // The bounds are nullable and passed to the report service as they are; Describe supplies
        // the text sent as dateRangeDescription.
        var (from, to) = ReportDateRangePresets.Resolve(schedule.DateRangePreset, DateTime.Today);
        var rangeDescription = ReportDateRangePresets.Describe(schedule.DateRangePreset);

        // These strings must match stored ReportType values exactly, case included. Any other
        // value throws, which CheckOnceAsync reports through ReportDispatchFailed while still
        // stamping the run.
        ReportSendResult result = schedule.ReportType switch
        {
            "PipelineVelocity" => await DispatchPipelineVelocityAsync(services, sender, displayName, from, to, rangeDescription),
            "SalesRepPerformance" => await DispatchSalesRepPerformanceAsync(services, sender, displayName, from, to, rangeDescription),
            "WonLostMonthlyTrend" => await DispatchWonLostMonthlyTrendAsync(services, sender, displayName, from, to, rangeDescription),
            "CampaignPerformance" => await DispatchCampaignPerformanceAsync(services, sender, displayName, from, to, rangeDescription),
            "RepProductivity" => await DispatchRepProductivityAsync(services, sender, displayName, from, to, rangeDescription),
            "DataCompleteness" => await DispatchDataCompletenessAsync(services, sender, displayName, from, to, rangeDescription),
            "SourceChannel" => await DispatchSourceChannelAsync(services, sender, displayName, from, to, rangeDescription),
            "FollowUpCompliance" => await DispatchFollowUpComplianceAsync(services, sender, displayName, from, to, rangeDescription),
            "StaleBusinesses" => await DispatchStaleBusinessesAsync(services, sender, displayName, from, to, rangeDescription),
            _ => throw new InvalidOperationException($"Unknown scheduled report type \"{schedule.ReportType}\".")
        };

        // A null ErrorMessage falls back to a generic message.
        if (!result.Success)
            throw new InvalidOperationException(result.ErrorMessage ?? "The report could not be sent.");
    }

    /// <summary>
    /// Each helper below has the same shape: resolve the report service from the scope, fetch rows
    /// for the range, and send them with the report key, a file base name, that report's column
    /// list and triggeredBy "Schedule".
    /// </summary>
    private static async Task<ReportSendResult> DispatchPipelineVelocityAsync(
        IServiceProvider services, IReportEmailSenderService sender, string displayName,
        DateTime? from, DateTime? to, string rangeDescription)
    {
        var service = services.GetRequiredService<IPipelineVelocityReportService>();
        var rows = await service.GetRowsAsync(from, to);
        return await sender.SendReportAsync("PipelineVelocity", displayName,
            "pipeline-velocity-report", rows, PipelineVelocityExportColumns.All,
            triggeredBy: "Schedule", dateRangeDescription: rangeDescription);
    }

    private static async Task<ReportSendResult> DispatchSalesRepPerformanceAsync(
        IServiceProvider services, IReportEmailSenderService sender, string displayName,
        DateTime? from, DateTime? to, string rangeDescription)
    {
        var service = services.GetRequiredService<ISalesRepPerformanceReportService>();
        var rows = await service.GetRowsAsync(from, to);
        return await sender.SendReportAsync("SalesRepPerformance", displayName,
            "sales-rep-performance-report", rows, SalesRepPerformanceExportColumns.All,
            triggeredBy: "Schedule", dateRangeDescription: rangeDescription);
    }

    private static async Task<ReportSendResult> DispatchWonLostMonthlyTrendAsync(
        IServiceProvider services, IReportEmailSenderService sender, string displayName,
        DateTime? from, DateTime? to, string rangeDescription)
    {
        var service = services.GetRequiredService<IWonLostMonthlyTrendReportService>();
        var rows = await service.GetRowsAsync(from, to);
        return await sender.SendReportAsync("WonLostMonthlyTrend", displayName,
            "won-lost-monthly-trend-report", rows, WonLostMonthlyTrendExportColumns.All,
            triggeredBy: "Schedule", dateRangeDescription: rangeDescription);
    }

    private static async Task<ReportSendResult> DispatchCampaignPerformanceAsync(
        IServiceProvider services, IReportEmailSenderService sender, string displayName,
        DateTime? from, DateTime? to, string rangeDescription)
    {
        var service = services.GetRequiredService<ICampaignPerformanceReportService>();
        var rows = await service.GetRowsAsync(from, to);
        return await sender.SendReportAsync("CampaignPerformance", displayName,
            "campaign-performance-report", rows, CampaignPerformanceExportColumns.All,
            triggeredBy: "Schedule", dateRangeDescription: rangeDescription);
    }

    private static async Task<ReportSendResult> DispatchRepProductivityAsync(
        IServiceProvider services, IReportEmailSenderService sender, string displayName,
        DateTime? from, DateTime? to, string rangeDescription)
    {
        var service = services.GetRequiredService<IRepProductivityReportService>();
        var rows = await service.GetRowsAsync(from, to);
        return await sender.SendReportAsync("RepProductivity", displayName,
            "rep-productivity-report", rows, RepProductivityExportColumns.All,
            triggeredBy: "Schedule", dateRangeDescription: rangeDescription);
    }

    private static async Task<ReportSendResult> DispatchDataCompletenessAsync(
        IServiceProvider services, IReportEmailSenderService sender, string displayName,
        DateTime? from, DateTime? to, string rangeDescription)
    {
        var service = services.GetRequiredService<IDataCompletenessReportService>();
        var rows = await service.GetRowsAsync(from, to);
        return await sender.SendReportAsync("DataCompleteness", displayName,
            "data-completeness-report", rows, DataCompletenessExportColumns.All,
            triggeredBy: "Schedule", dateRangeDescription: rangeDescription);
    }

    private static async Task<ReportSendResult> DispatchSourceChannelAsync(
        IServiceProvider services, IReportEmailSenderService sender, string displayName,
        DateTime? from, DateTime? to, string rangeDescription)
    {
        var service = services.GetRequiredService<ISourceChannelReportService>();
        var rows = await service.GetRowsAsync(from, to);
        return await sender.SendReportAsync("SourceChannel", displayName,
            "source-channel-report", rows, SourceChannelExportColumns.All,
            triggeredBy: "Schedule", dateRangeDescription: rangeDescription);
    }

    private static async Task<ReportSendResult> DispatchFollowUpComplianceAsync(
        IServiceProvider services, IReportEmailSenderService sender, string displayName,
        DateTime? from, DateTime? to, string rangeDescription)
    {
        var service = services.GetRequiredService<IFollowUpComplianceReportService>();
        var rows = await service.GetRowsAsync(from, to);
        return await sender.SendReportAsync("FollowUpCompliance", displayName,
            "follow-up-compliance-report", rows, FollowUpComplianceExportColumns.All,
            triggeredBy: "Schedule", dateRangeDescription: rangeDescription);
    }

    private static async Task<ReportSendResult> DispatchStaleBusinessesAsync(
        IServiceProvider services, IReportEmailSenderService sender, string displayName,
        DateTime? from, DateTime? to, string rangeDescription)
    {
        // This report's service takes an idle threshold in addition to the date range.
        var service = services.GetRequiredService<IStaleBusinessesReportService>();
        // Same value as StaleBusinessesReportService.DefaultStaleAfterDays.
        var rows = await service.GetRowsAsync(from, to, staleAfterDays: 30);
        return await sender.SendReportAsync("StaleBusinesses", displayName,
            "stale-businesses-report", rows, StaleBusinessesExportColumns.All,
            triggeredBy: "Schedule", dateRangeDescription: rangeDescription);
    }

    /// <summary>
    /// Repeat calls return early; the first call disposes both the timer and the gate.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;

        disposed = true;
        timer?.Dispose();
        runGate.Dispose();
    }
}
