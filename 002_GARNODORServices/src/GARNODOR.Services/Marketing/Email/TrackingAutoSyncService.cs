/*
 * A timer waits 5 seconds and then runs SyncOnceAsync every 10 minutes. Each run resolves
 * ITrackingSyncService from a new scope, performs one sync and raises SyncCompleted with the
 * result. A semaphore drops ticks that arrive while a sync is still running.
 */
using GARNODOR.Services.Marketing.Email;
using Microsoft.Extensions.DependencyInjection;

namespace GARNODOR.Services.Marketing.Email;

/// <summary>
/// Runs <see cref="TrackingSyncService.SyncAsync"/> in the background on a fixed schedule once
/// started, and raises <see cref="SyncCompleted"/> with the outcome of each run.
/// </summary>
public class TrackingAutoSyncService : ITrackingAutoSyncService
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan SyncInterval = TimeSpan.FromMinutes(10);

    private readonly IServiceScopeFactory scopeFactory;
    /// <summary>
    /// Taken with WaitAsync(0), so an overlapping tick returns immediately instead of queuing
    /// behind the running sync.
    /// </summary>
    private readonly SemaphoreSlim runGate = new(1, 1);
    private System.Threading.Timer? timer;
    private bool disposed;

    public event Action<TrackingSyncResult>? SyncCompleted;

    public TrackingAutoSyncService(IServiceScopeFactory scopeFactory)
    {
        this.scopeFactory = scopeFactory;
    }

    public void Start()
    {
        // Repeated Start calls keep the existing timer.
        if (timer is not null) return;
        timer = new System.Threading.Timer(
            _ => _ = SyncOnceAsync(),
            state: null,
            dueTime: StartupDelay,
            period: SyncInterval);
    }

    public void Stop()
    {
        timer?.Dispose();
        timer = null;
    }

    private async Task SyncOnceAsync()
    {
        // Skip this tick if the previous one is still running.
        if (!await runGate.WaitAsync(0)) return;
        try
        {
            TrackingSyncResult result;
            try
            {
                using var scope = scopeFactory.CreateScope();
                var trackingSync = scope.ServiceProvider.GetRequiredService<ITrackingSyncService>();
                result = await trackingSync.SyncAsync();
            }
            catch (Exception ex)
            {
                // Any exception, including a failure to resolve the service, becomes a failed
                // result, so SyncCompleted still fires for this tick.
                result = new TrackingSyncResult
                {
                    Success = false,
                    Message = $"Automatic open sync failed: {ex.Message}"
                };
            }
            // This is outside the inner try, so an exception thrown by a handler is not converted
            // into a result, but the finally block still releases the gate.
            SyncCompleted?.Invoke(result);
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
