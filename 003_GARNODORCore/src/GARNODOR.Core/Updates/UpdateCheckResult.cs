namespace GARNODOR.Core.Updates;

/// <summary>
/// Pure result of comparing an installed version against the GARNODOR latest version.
/// <para>
/// SAFETY RULES (these keep the update notice from ever blocking or crashing the app):
/// <list type="bullet">
///   <item><description>The notice is OPTIONAL — never gate launch on a network check.</description></item>
///   <item><description>A network failure must NEVER crash the app or block launch.</description></item>
///   <item><description>This type contains NO networking, no filesystem, no WinForms, and no
///   installer code — it only describes the result.</description></item>
/// </list>
/// </para>
/// </summary>
public class UpdateCheckResult
{
    /// <summary>True when a newer version than the installed one is available.</summary>
    public bool IsUpdateAvailable { get; set; }

    /// <summary>The installed version the comparison was made against (informational).</summary>
    public string CurrentVersion { get; set; } = "";

    /// <summary>The latest published version string, e.g. "3.20260615.1". Null when no update.</summary>
    public string? LatestVersion { get; set; }

    /// <summary>The page the user can go to download the update. Null when no update.</summary>
    public string? DownloadUrl { get; set; }

    /// <summary>Optional page with release notes. Purely informational.</summary>
    public string? ReleaseNotesUrl { get; set; }

    /// <summary>
    /// True when the available release is flagged as important/required. Defaults to false.
    /// </summary>
    public bool IsImportant { get; set; }

    /// <summary>A "no update" result for the given installed version. Pure.</summary>
    public static UpdateCheckResult NoUpdate(string currentVersion) => new()
    {
        IsUpdateAvailable = false,
        CurrentVersion = currentVersion
    };

    /// <summary>An "update available" result. Pure — just fills the object.</summary>
    public static UpdateCheckResult Available(string currentVersion, string latestVersion,
        string downloadUrl, string? releaseNotesUrl, bool isImportant = false) => new()
    {
        IsUpdateAvailable = true,
        CurrentVersion = currentVersion,
        LatestVersion = latestVersion,
        DownloadUrl = downloadUrl,
        ReleaseNotesUrl = releaseNotesUrl,
        IsImportant = isImportant
    };
}
