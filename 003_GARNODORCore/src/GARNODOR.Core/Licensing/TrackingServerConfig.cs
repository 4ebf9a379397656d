namespace GARNODOR.Core.Licensing;

/// <summary>
/// Where the GARNODOR Tracking server listens (PRD §0). Kept separate from the
/// license server: heartbeat and version/update-check traffic go here,
/// license activation/offline-renewal/admin traffic to GARNODOR.License.
/// </summary>
public static class TrackingServerConfig
{
    /// <summary>
    /// A const, so assemblies that reference it compile the address in and need a rebuild after it
    /// changes.
    /// </summary>
    public const string BaseUrl = "https://garnodor-tracking.example";
}
