namespace GARNODOR.Core.Settings;

/// <summary>
/// EffectiveBaseUrl trims trailing slashes only from an override; an empty or whitespace-only
/// override uses the default.
/// </summary>
public class TrackingSettings
{
    /// <summary>Optional override of the hosted tracking service base URL.</summary>
    public string BaseUrl { get; set; } = "";

    /// <summary>Protected so anyone with file access to settings.json can't read it.</summary>
    public string EncryptedApiKey { get; set; } = "";

    /// <summary>
    /// Both sync positions start at 0 in a new settings file.
    /// </summary>
    public long LastSyncedEventId { get; set; }
    public long LastSyncedUnsubscribeId { get; set; }

    /// <summary>
    /// Always "configured": there is no account setup; the bundled default service is used
    /// unless an override is set.
    /// </summary>
    public bool IsConfigured => true;

    /// <summary>
    /// The effective tracking base URL: the user's optional override if they
    /// set one, otherwise the bundled default server. Never empty.
    /// </summary>
    public string EffectiveBaseUrl =>
        string.IsNullOrWhiteSpace(BaseUrl) ? "https://tracking.example" : BaseUrl.TrimEnd('/');
}
