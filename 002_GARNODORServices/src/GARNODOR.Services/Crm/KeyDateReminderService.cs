/*
 * Runs the key-date reminder check on a timer, first after 20 seconds and then every hour. Each
 * run uses a fresh DI scope to resolve IKeyDateService. A semaphore allows only one check at a
 * time, and an overlapping call returns 0 at once instead of waiting.
 */
using Microsoft.Extensions.DependencyInjection;

namespace GARNODOR.Services.Crm;

/// <summary>Hourly check that creates follow-up reminders for due key dates.</summary>
public sealed class KeyDateReminderService : IKeyDateReminderService, IDisposable
{
    // Let startup settle before the first pass, then check hourly.
    private static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

    private readonly IServiceScopeFactory scopeFactory;
    /// <summary>
    /// Held for the whole of a check. WaitAsync(0) only tries to take it, so a busy gate makes
    /// CheckNowAsync return 0.
    /// </summary>
    private readonly SemaphoreSlim runGate = new(1, 1);
    private System.Threading.Timer? timer;
    private bool disposed;

    public event Action<int>? RemindersCreated;

    public KeyDateReminderService(IServiceScopeFactory scopeFactory)
    {
        this.scopeFactory = scopeFactory;
    }

    public void Start()
    {
        if (timer is not null || disposed) return;
        // The callback discards the returned task, so failures are handled only by CheckNowAsync's
        // own catch.
        timer = new System.Threading.Timer(_ => _ = CheckNowAsync(), null, FirstCheck, CheckInterval);
    }

    public void Stop()
    {
        timer?.Dispose();
        timer = null;
    }

    public async Task<int> CheckNowAsync()
    {
        if (disposed || !await runGate.WaitAsync(0)) return 0;
        try
        {
            // A new scope per check lets this long-lived object resolve scoped services and
            // release them after each run.
            using var scope = scopeFactory.CreateScope();
            var keyDateService = scope.ServiceProvider.GetRequiredService<IKeyDateService>();
            // DateTime.Today is the local date, not UTC.
            var created = await keyDateService.CreateDueRemindersAsync(DateTime.Today);
            if (created > 0) RemindersCreated?.Invoke(created);
            return created;
        }
        catch
        {
            // Reminders are best-effort; never let a failed check disturb the app.
            return 0;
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
