/*
 * Release notes for one version: publish time, note text and an optional link.
 */
namespace GARNODOR.Core.Updates;

public sealed class ReleaseNotesInfo
{
    public string Version { get; set; } = "";

    public DateTime? PublishedAt { get; set; }

    public string? Notes { get; set; }

    public string? ReleaseNotesUrl { get; set; }
}
