namespace GARNODOR.Core.Updates;

/// <summary>
/// Edition-neutral "latest published version" metadata. This is the shape of the listing
/// the update check compares against.
/// <para>
/// Serializable, with no networking or parsing. Comparison, edition targeting, and
/// message handling live elsewhere so this file can stay a plain data contract.
/// </para>
/// </summary>
public class LatestVersionInfo
{
    /// <summary>
    /// Latest published version as a version string, for example "2.20260621.1".
    /// </summary>
    public string Version { get; set; } = "";

    /// <summary>The page the user is sent to once an update is offered.</summary>
    public string DownloadUrl { get; set; } = "";

    /// <summary>
    /// Optional release notes page for the user to read before updating.
    /// </summary>
    public string? ReleaseNotesUrl { get; set; }

    /// <summary>
    /// Optional. True marks the offered version as important or required.
    /// </summary>
    public bool Important { get; set; }

    /// <summary>
    /// Optional. When important is set, the version from which the update becomes required.
    /// </summary>
    public string? ImportantVersion { get; set; }
}
