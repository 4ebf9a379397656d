using System.Net;
using System.Text.RegularExpressions;

namespace GARNODOR.Core.Marketing;

/// <summary>
/// The standard unsubscribe footer in campaign HTML.
///
/// A start/end comment pair marks the footer segment; when a campaign is sent, the segment
/// between the markers is replaced with the recipient's unsubscribe link.
/// </summary>
public static class UnsubscribeLink
{
    public const string StartMarker = "<!--garnodor-unsubscribe-->";
    public const string EndMarker = "<!--/garnodor-unsubscribe-->";
    public const string ReplyInstruction = "reply to this message with \"UNSUBSCRIBE\" in the subject line";

    /// <summary>
    /// The marked segment holding only the reply instruction, used as the placeholder footer.
    /// </summary>
    public static string FooterInstruction() => StartMarker + WebUtility.HtmlEncode(ReplyInstruction) + EndMarker;

    public static bool HasMarker(string? html) =>
        !string.IsNullOrEmpty(html) && html.Contains(StartMarker, StringComparison.Ordinal) && html.Contains(EndMarker, StringComparison.Ordinal);

    /// <summary>Per-recipient link, the same URL as the List-Unsubscribe header.</summary>
    public static string BuildUrl(string trackingBaseUrl, string tenantId, string trackingToken) =>
        $"{trackingBaseUrl.TrimEnd('/')}/u/{Uri.EscapeDataString(tenantId)}/{Uri.EscapeDataString(trackingToken)}";

    /// <summary>
    /// The footer text shown to the recipient: the per-recipient opt-out hyperlink, with the reply
    /// instruction after it as a fallback.
    /// </summary>
    public static string LinkHtml(string url) =>
        $"<a href=\"{WebUtility.HtmlEncode(url)}\" style=\"color:#888;text-decoration:underline;\">unsubscribe here</a>"
        + $" or {WebUtility.HtmlEncode(ReplyInstruction)}";

    /// <summary>Replaces each marked segment with the recipient's hyperlink.</summary>
    public static string Apply(string html, string url)
    {
        // Without a URL, or without both markers, the HTML is returned unchanged and keeps its
        // placeholder footer.
        if (string.IsNullOrWhiteSpace(url) || !HasMarker(html)) return html;

        // The markers are written back around the link so the result still carries the segment for
        // HasMarker and Apply.
        var link = StartMarker + LinkHtml(url) + EndMarker;
        // A match evaluator is used so a '$' in the URL is inserted literally instead of read as a
        // substitution pattern.
        return MarkedSegment.Replace(html, _ => link);
    }

    /// <summary>
    /// RFC 2369 + 8058 one-click pair; the mailto alternative uses the sender's address when given.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Headers(string url, string? fromEmail)
    {
        var value = $"<{url}>";
        // The mailto alternative follows the HTTP link, which stays first.
        if (!string.IsNullOrWhiteSpace(fromEmail)) value += $", <mailto:{fromEmail.Trim()}?subject=UNSUBSCRIBE>";

        return new Dictionary<string, string>
        {
            ["List-Unsubscribe"] = value,
            ["List-Unsubscribe-Post"] = "List-Unsubscribe=One-Click"
        };
    }

    /// <summary>
    /// The lazy match stops at the nearest end marker, so several footers are replaced separately
    /// instead of swallowing the content between them. Singleline lets a segment span line breaks.
    /// </summary>
    private static readonly Regex MarkedSegment = new(
        Regex.Escape(StartMarker) + ".*?" + Regex.Escape(EndMarker),
        RegexOptions.Singleline | RegexOptions.CultureInvariant);
}
