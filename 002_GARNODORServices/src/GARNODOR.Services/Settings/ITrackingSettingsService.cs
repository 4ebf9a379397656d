using GARNODOR.Core.Settings;

namespace GARNODOR.Services.Settings;

/// <summary>
/// IDEA #33 — Configuration for the hosted endpoints the desktop client
/// calls: remote-log upload and remote feature-flag config fetch.
/// </summary>
public interface ITrackingSettingsService
{
    /// <summary>Load the settings; returns defaults if never saved.</summary>
    Task<TrackingSettings> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Persist settings.
    /// </summary>
    Task SaveAsync(TrackingSettings settings, CancellationToken cancellationToken = default);
}
