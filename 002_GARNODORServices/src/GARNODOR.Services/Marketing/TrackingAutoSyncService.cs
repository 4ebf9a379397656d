/*
 * Starts and stops automatic tracking sync, raising an event with each sync's result.
 */
namespace GARNODOR.Services.Marketing.Email;

public interface ITrackingAutoSyncService
{
    void Start();
    void Stop();
    event Action<TrackingSyncResult>? SyncCompleted;
}
