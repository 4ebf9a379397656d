using GARNODOR.Core.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace GARNODOR.Services.Settings;

/// <summary>
/// IDEA #30 — Automatic scheduled backup dispatcher.
///
/// Runs in the background and invokes
/// <see cref="IFullBackupService.CreateFullBackupAsync(string, CancellationToken)"/>
/// when a scheduled backup is due.
/// </summary>
public interface IBackupDispatcherService
{
    /// <summary>Spin up the background loop.</summary>
    void Start();

    /// <summary>Stop the background loop.</summary>
    void Stop();

    /// <summary>Raised with the path of the created backup after a successful run.</summary>
    event Action<string> BackupCompleted;

    /// <summary>Raised when a scheduled backup run fails.</summary>
    event Action<Exception> BackupFailed;
}

/// <summary>
/// Checks every minute whether the daily automatic backup is due (see
/// <see cref="BackupScheduleCalculator"/>), makes it as a full backup in the backup folder,
/// records the run in the preferences, then applies <see cref="AutoBackupRetention"/>.
/// </summary>
public sealed class BackupDispatcherService : IBackupDispatcherService, IDisposable
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(1);

    private readonly IServiceScopeFactory scopeFactory;
    private readonly SemaphoreSlim runGate = new(1, 1);
    private Timer? timer;
    private bool disposed;

    public event Action<string>? BackupCompleted;
    public event Action<Exception>? BackupFailed;

    public BackupDispatcherService(IServiceScopeFactory scopeFactory)
    {
        this.scopeFactory = scopeFactory;
    }

    public void Start()
    {
        // Start is a no-op when already running or after Dispose.
        if (timer is not null || disposed)
            return;

        // The first check comes 30 seconds after Start, then one every minute; the task is
        // discarded, so failures never reach the timer thread.
        timer = new Timer(_ => _ = CheckOnceAsync(DateTime.Now), null, TimeSpan.FromSeconds(30), CheckInterval);
    }

    public void Stop()
    {
        timer?.Dispose();
        timer = null;
    }

    /// <summary>Runs the backup if it is due at <paramref name="nowLocal"/>; returns its path, or null.</summary>
    public async Task<string?> CheckOnceAsync(DateTime nowLocal)
    {
        // A zero timeout makes an overlapping tick give up at once instead of queueing, so at most
        // one check runs at a time.
        if (disposed || !await runGate.WaitAsync(0))
            return null;

        try
        {
            using var scope = scopeFactory.CreateScope();
            var preferencesService = scope.ServiceProvider.GetRequiredService<IUserPreferencesService>();
            var preferences = await preferencesService.LoadAsync();
            if (!BackupScheduleCalculator.IsDue(preferences, nowLocal))
                return null;

            // Mark it attempted either way so a failing backup isn't retried every minute all day.
            preferences.AutoBackupLastRunAtLocal = nowLocal;
            await preferencesService.SaveAsync(preferences);

            try
            {
                // A blank folder setting falls back to a Backups folder under the data directory.
                var folder = string.IsNullOrWhiteSpace(preferences.BackupFolderPath)
                    ? Path.Combine(AppEditionInfo.DataDirectory, "Backups")
                    : preferences.BackupFolderPath;
                Directory.CreateDirectory(folder);

                var fullBackupService = scope.ServiceProvider.GetRequiredService<IFullBackupService>();
                var path = await fullBackupService.CreateFullBackupAsync(
                    Path.Combine(folder, $"{AutoBackupRetention.FilePrefix}{nowLocal:yyyyMMdd-HHmmss}.zip"));

                if (preferences.AutoBackupDeleteOldEnabled)
                    AutoBackupRetention.DeleteOld(folder, preferences.AutoBackupKeepDays, DateTime.UtcNow);

                BackupCompleted?.Invoke(path);
                return path;
            }
            catch (Exception ex)
            {
                // Failures are reported through the event rather than thrown to the caller.
                BackupFailed?.Invoke(ex);
                return null;
            }
        }
        catch
        {
            // Preferences unreadable: try again next minute.
            return null;
        }
        finally
        {
            // Reached only after the gate was taken, because the early return above sits outside
            // the try.
            runGate.Release();
        }
    }

    public void Dispose()
    {
        if (disposed)
            return;

        disposed = true;
        timer?.Dispose();
        runGate.Dispose();
    }
}
