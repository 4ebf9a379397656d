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
