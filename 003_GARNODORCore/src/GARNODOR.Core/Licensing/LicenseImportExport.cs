namespace GARNODOR.Core.Licensing;

/// <summary>
/// The outcome of the license gate (PRD §22.4): what the shell shows when the
/// machine is not cleanly licensed.
/// </summary>
public enum LicenseCheckOutcome
{
    /// <summary>
    /// Success is the zero value, so an unset outcome reads as Success. The other members give the
    /// reason the gate failed.
    /// </summary>
    Success,
    Missing,
    Rejected,
    OfflineGraceExpired,
    NotActivated,
    NotLicensed
}

/// <summary>
/// Where the license server listens (PRD §0). Production uses HTTPS; a
/// local development endpoint is also defined (PRD §22.5).
/// </summary>
public static class LicenseServerConfig
{
    /// <summary>Default own-server endpoint (PRD §0).</summary>
    public const string ProductionUrl = "https://garnodor-license.example";

    /// <summary>Optional local development endpoint (PRD §22.5).</summary>
    public const string LocalDevelopmentUrl = "http://localhost:5000";

    /// <summary>Active endpoint.</summary>
    public const string BaseUrl = ProductionUrl;
}
