/*
 * A timer fires 5 seconds after Start and then every 30 seconds, running CheckOnceAsync. Each run
 * opens a new DI scope, asks the bulk email service for due campaigns and sends them one after
 * another, raising one of the two events per campaign. A semaphore lets only one check run at a
 * time, and ticks that arrive while one is running are dropped rather than queued. Start and Stop
 * create and dispose the timer; Dispose also disposes the semaphore.
 */
using GARNODOR.Core.Marketing;
using Microsoft.Extensions.DependencyInjection;

namespace GARNODOR.Services.Marketing.Email;

/// <summary>
/// Periodically runs <see cref="IBulkEmailService.SendCampaignAsync"/> for every scheduled campaign
/// whose send time has arrived, raising <see cref="CampaignDispatched"/> or
/// <see cref="CampaignDispatchFailed"/> for each one.
/// </summary>
public class ScheduledCampaignDispatcherService : IScheduledCampaignDispatcherService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);

    private readonly IServiceScopeFactory scopeFactory;
    private System.Threading.Timer? timer;
    /// <summary>
    /// Capacity one, taken with WaitAsync(0), so a slow batch makes later ticks return at once
    /// instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim runGate = new(1, 1);
    private bool disposed;

    public event Action<EmailCampaign>? CampaignDispatched;
    public event Action<EmailCampaign, Exception>? CampaignDispatchFailed;

    public ScheduledCampaignDispatcherService(IServiceScopeFactory scopeFactory)
    {
        this.scopeFactory = scopeFactory;
    }

    public void Start()
    {
        // A second Start call keeps the existing timer instead of creating another one.
        if (timer is not null) return;
        // Timer callbacks run on thread-pool threads, so both events are raised on those threads.
        timer = new System.Threading.Timer(
            _ => _ = CheckOnceAsync(),
            state: null,
            dueTime: TimeSpan.FromSeconds(5),
            period: CheckInterval);
    }

    public void Stop()
    {
        timer?.Dispose();
        timer = null;
    }

    private async Task CheckOnceAsync()
    {
        // Skip this tick if the previous one is still running.
        if (!await runGate.WaitAsync(0)) return;
        try
        {
            // Scoped services are resolved fresh for each tick and released when the scope is
            // disposed at the end of the run.
            using var scope = scopeFactory.CreateScope();
            var bulkEmail = scope.ServiceProvider.GetRequiredService<IBulkEmailService>();

            List<EmailCampaign> due;
            try
            {
                due = await bulkEmail.GetDueScheduledCampaignsAsync();
            }
            catch
            {
                // If the due list cannot be loaded, the tick ends without raising any event and
                // the next tick tries again.
                return;
            }

            foreach (var campaign in due)
            {
                try
                {
                    var by = string.IsNullOrWhiteSpace(campaign.ScheduledBy) ? "System" : campaign.ScheduledBy;
                    await bulkEmail.SendCampaignAsync(campaign.Id, progress: null, createdBy: by);
                    // Reloads the campaign so handlers see its state after sending, and falls back
                    // to the scheduled copy when the reload returns null.
                    CampaignDispatched?.Invoke(await bulkEmail.GetCampaignByIdAsync(campaign.Id) ?? campaign);
                }
                catch (Exception ex)
                {
                    // A failure is reported for that campaign only, and the loop moves on to the
                    // next one.
                    CampaignDispatchFailed?.Invoke(campaign, ex);
                }
            }
        }
        finally
        {
            runGate.Release();
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        timer?.Dispose();
        runGate.Dispose();
    }
}
