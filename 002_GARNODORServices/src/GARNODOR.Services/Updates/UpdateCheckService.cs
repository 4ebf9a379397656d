using System.Net.Http.Json;
using System.Reflection;
using GARNODOR.Core.Licensing;
using GARNODOR.Core.Updates;
using GARNODOR.Services.Settings;

namespace GARNODOR.Services.Updates;

/// <summary>
/// Reads the update feed at {tracking server}/api/updates (<see cref="TrackingServerConfig.BaseUrl"/>,
/// or the tracking settings' BaseUrl when set) and answers from it. The check is optional: any
/// network or feed failure gives "no update" / no message, never an exception.
/// </summary>
public class UpdateCheckService : IUpdateCheckService
{
    private readonly IHttpClientFactory httpClientFactory;
    private readonly ITrackingSettingsService trackingSettingsService;

    public UpdateCheckService(IHttpClientFactory httpClientFactory, ITrackingSettingsService trackingSettingsService)
    {
        this.httpClientFactory = httpClientFactory;
        this.trackingSettingsService = trackingSettingsService;
    }

    private static string CurrentVersion =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0";

    private static string DismissedPath => Path.Combine(AppEditionInfo.DataDirectory, "dismissed-messages.txt");

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        var current = CurrentVersion;
        var latest = (await FetchFeedAsync(cancellationToken))?.Latest;
        if (latest is null || !IsNewer(latest.Version, current))
            return UpdateCheckResult.NoUpdate(current);

        // Important for installs older than ImportantVersion, or for all when it isn't given.
        var important = latest.Important
                        && (string.IsNullOrWhiteSpace(latest.ImportantVersion) || IsNewer(latest.ImportantVersion, current));
        return UpdateCheckResult.Available(current, latest.Version, latest.DownloadUrl, latest.ReleaseNotesUrl, important);
    }

    public async Task<UpgradeOfferInfo?> CheckUpgradeOfferAsync(int? licensedMajorVersion, CancellationToken cancellationToken = default)
    {
        var edition = AppEditionInfo.Edition;
        if (licensedMajorVersion is not int licensedMajor)
            return UpgradeOfferInfo.None(edition);

        var latest = (await FetchFeedAsync(cancellationToken))?.Latest;
        if (latest is null || !Version.TryParse(latest.Version, out var version) || version.Major <= licensedMajor)
            return UpgradeOfferInfo.None(edition);

        return new UpgradeOfferInfo { Edition = edition, TargetMajorVersion = version.Major, Available = true };
    }

    public async Task<EditionMessageInfo?> GetEditionMessageAsync(CancellationToken cancellationToken = default)
    {
        var feed = await FetchFeedAsync(cancellationToken);
        if (feed?.Messages is null)
            return null;

        var dismissed = ReadDismissed();
        var now = DateTime.UtcNow;
        return feed.Messages.FirstOrDefault(m =>
            !string.IsNullOrWhiteSpace(m.Message)
            && !string.IsNullOrWhiteSpace(m.Id)
            && !dismissed.Contains(m.Id)
            && (string.IsNullOrWhiteSpace(m.Edition) || string.Equals(m.Edition.Trim(), AppEditionInfo.Edition, StringComparison.OrdinalIgnoreCase))
            && !(m.EndsAt?.ToUniversalTime() <= now));
    }

    public async Task<ReleaseNotesInfo?> GetWhatsNewAsync(CancellationToken cancellationToken = default)
    {
        var feed = await FetchFeedAsync(cancellationToken);
        var current = CurrentVersion;
        var notes = feed?.ReleaseNotes?.FirstOrDefault(n => !IsNewer(n.Version, current) && !IsNewer(current, n.Version));

        // Shown once per version: remembered beside the dismissed messages.
        var shownKey = "whats-new:" + current;
        if (notes is null || ReadDismissed().Contains(shownKey))
            return null;

        DismissMessage(shownKey);
        return notes;
    }

    public void DismissMessage(string messageId)
    {
        if (string.IsNullOrWhiteSpace(messageId))
            return;

        try
        {
            Directory.CreateDirectory(AppEditionInfo.DataDirectory);
            File.AppendAllLines(DismissedPath, [messageId.Trim()]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static HashSet<string> ReadDismissed()
    {
        try
        {
            return File.Exists(DismissedPath)
                ? new HashSet<string>(File.ReadAllLines(DismissedPath).Select(l => l.Trim()), StringComparer.Ordinal)
                : new HashSet<string>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new HashSet<string>();
        }
    }

    /// <summary>True when <paramref name="candidate"/> is a later version than <paramref name="current"/>.</summary>
    private static bool IsNewer(string? candidate, string? current)
    {
        return Version.TryParse(candidate, out var a) && Version.TryParse(current, out var b)
               && Normalize(a) > Normalize(b);

        static Version Normalize(Version v) =>
            new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }

    private async Task<UpdateFeed?> FetchFeedAsync(CancellationToken cancellationToken)
    {
        try
        {
            var settings = await trackingSettingsService.LoadAsync(cancellationToken);
            var baseUrl = string.IsNullOrWhiteSpace(settings.BaseUrl) ? TrackingServerConfig.BaseUrl : settings.EffectiveBaseUrl;

            using var client = httpClientFactory.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(15);
            using var response = await client.GetAsync($"{baseUrl.TrimEnd('/')}/api/updates", cancellationToken);
            if (!response.IsSuccessStatusCode)
                return null;

            return await response.Content.ReadFromJsonAsync<UpdateFeed>(cancellationToken);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>The published feed: the latest version, edition messages and release notes.</summary>
    private sealed class UpdateFeed
    {
        public LatestVersionInfo? Latest { get; set; }
        public List<EditionMessageInfo>? Messages { get; set; }
        public List<ReleaseNotesInfo>? ReleaseNotes { get; set; }
    }
}
