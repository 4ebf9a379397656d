using System.Text.RegularExpressions;
using GARNODOR.Core.Licensing;
using MimeKit;

namespace GARNODOR.Services.Marketing.Email;

/// <summary>
/// The files an email carries besides its HTML: attachment copies kept per campaign under
/// EmailAttachments\{campaignId}, and pictures placed in bodies from this computer under
/// EmailPictures (referenced from the HTML as file: URIs and sent inside the email).
/// </summary>
public static class EmailCampaignFileStore
{
    public const int MaxAttachmentCount = 10;
    public const long MaxAttachmentBytes = 10L * 1024 * 1024;
    public const long MaxTotalAttachmentBytes = 15L * 1024 * 1024;

    private static readonly Regex ImageSource = new(
        "<img\\b[^>]*?\\bsrc\\s*=\\s*[\"']([^\"']+)[\"']",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string PicturesDirectory => Path.Combine(AppEditionInfo.DataDirectory, "EmailPictures");

    public static string AttachmentsRootDirectory => Path.Combine(AppEditionInfo.DataDirectory, "EmailAttachments");

    /// <summary>
    /// Returns why <paramref name="path"/> can't be attached next to <paramref name="count"/> files of
    /// <paramref name="totalBytes"/>, or null when it can; <paramref name="size"/> is its length.
    /// </summary>
    public static string? CheckAttachment(string path, long totalBytes, int count, out long size)
    {
        size = 0;
        var name = Path.GetFileName(path);
        if (!File.Exists(path))
            return $"{name} could not be found.";

        size = new FileInfo(path).Length;
        if (count >= MaxAttachmentCount)
            return $"{name} was not added: an email can carry up to {MaxAttachmentCount} attachments.";
        if (size > MaxAttachmentBytes)
            return $"{name} is {FormatSize(size)}; each attachment can be up to {FormatSize(MaxAttachmentBytes)}.";
        if (totalBytes + size > MaxTotalAttachmentBytes)
            return $"{name} was not added: attachments can total up to {FormatSize(MaxTotalAttachmentBytes)}.";

        return null;
    }

    public static string FormatSize(long bytes)
    {
        if (bytes < 1024)
            return $"{bytes} bytes";
        if (bytes < 1024 * 1024)
            return $"{bytes / 1024.0:0.#} KB";
        return $"{bytes / (1024.0 * 1024):0.#} MB";
    }

    /// <summary>Copies the files into the campaign's attachment folder, replacing what was there.</summary>
    public static void SaveAttachments(int campaignId, IEnumerable<string> paths)
    {
        var folder = CampaignFolder(campaignId);
        if (Directory.Exists(folder))
            Directory.Delete(folder, recursive: true);

        foreach (var path in paths)
        {
            Directory.CreateDirectory(folder);
            File.Copy(path, Path.Combine(folder, Path.GetFileName(path)), overwrite: true);
        }
    }

    /// <summary>The campaign's attachment copies, empty when it has none.</summary>
    public static IReadOnlyList<EmailAttachment> LoadAttachments(int campaignId)
    {
        var folder = CampaignFolder(campaignId);
        if (!Directory.Exists(folder))
            return Array.Empty<EmailAttachment>();

        return Directory.GetFiles(folder)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .Select(f => new EmailAttachment(Path.GetFileName(f), File.ReadAllBytes(f), MimeTypes.GetMimeType(f)))
            .ToList();
    }

    /// <summary>The local picture files the HTML points at that are no longer on this computer.</summary>
    public static IReadOnlyList<string> FindMissingLocalPictures(string html)
    {
        return LocalPictures(html).Where(p => !File.Exists(p.Path)).Select(p => p.Path).Distinct().ToList();
    }

    /// <summary>Each img src in the HTML that names a file on this computer, with the local path.</summary>
    internal static IEnumerable<(string Source, string Path)> LocalPictures(string? html)
    {
        foreach (Match match in ImageSource.Matches(html ?? ""))
        {
            var source = match.Groups[1].Value;
            if (Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.IsFile)
                yield return (source, uri.LocalPath);
        }
    }

    private static string CampaignFolder(int campaignId) =>
        Path.Combine(AttachmentsRootDirectory, campaignId.ToString(System.Globalization.CultureInfo.InvariantCulture));
}
