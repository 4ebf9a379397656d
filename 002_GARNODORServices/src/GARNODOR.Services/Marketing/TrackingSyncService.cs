/*
 * Runs one tracking sync and returns its result.
 */
namespace GARNODOR.Services.Marketing.Email;

public interface ITrackingSyncService
{
    Task<TrackingSyncResult> SyncAsync(CancellationToken cancellationToken = default);
}
