using System.Text.RegularExpressions;

namespace GARNODOR.App.Helpers;

/// <summary>
/// The HTML the e-mail editors' formatting toolbar writes: each style helper wraps the selected text in
/// markup and returns it selected, so formats can be chained; the layout helpers put the whole body in
/// one wrapper that records its width, position and background and can be read back.
/// </summary>
public static class HtmlFormatting
{
    public static IReadOnlyList<(string Label, string Family)> Fonts { get; } =
    [
        ("Arial", "Arial, Helvetica, sans-serif"),
        ("Georgia", "Georgia, serif"),
        ("Tahoma", "Tahoma, Geneva, sans-serif"),
        ("Times New Roman", "'Times New Roman', Times, serif"),
        ("Trebuchet MS", "'Trebuchet MS', sans-serif"),
        ("Verdana", "Verdana, Geneva, sans-serif"),
        ("Courier New", "'Courier New', Courier, monospace")
    ];

    public static IReadOnlyList<int> FontSizes { get; } = [10, 12, 14, 16, 18, 20, 24, 28, 32];

    public static IReadOnlyList<(string Name, string Hex)> TextColors { get; } =
    [
        ("Black", "#000000"), ("Dark gray", "#4B5563"), ("Red", "#DC2626"), ("Orange", "#EA580C"),
        ("Green", "#16A34A"), ("Blue", "#2563EB"), ("Purple", "#7C3AED")
    ];

    public static IReadOnlyList<(string Name, string Hex)> HighlightColors { get; } =
    [
        ("Yellow", "#FEF08A"), ("Green", "#BBF7D0"), ("Blue", "#BFDBFE"), ("Pink", "#FBCFE8"), ("Gray", "#E5E7EB")
    ];

    public static IReadOnlyList<(string Name, string Hex)> EmailBackgrounds { get; } =
    [
        ("White", "#FFFFFF"), ("Light gray", "#F3F4F6"), ("Light blue", "#EFF6FF"), ("Cream", "#FFFBEB")
    ];

    /// <summary>Content widths in pixels; 600 is the default layout.</summary>
    public static IReadOnlyList<int> EmailWidths { get; } = [480, 600, 720, 800];

    public static IReadOnlyList<string> EmailPositions { get; } = ["Left", "Center", "Right"];

    private const int DefaultWidth = 600;
    private const string DefaultPosition = "center";

    private static readonly Regex LayoutWrapper = new(
        "^\\s*<div data-email-layout=\"(?<width>\\d*);(?<position>[a-z]+);(?<background>[^\"]*)\"[^>]*>(?<body>.*)</div>\\s*$",
        RegexOptions.Singleline | RegexOptions.IgnoreCase);

    private static readonly Regex Tag = new("<[^>]+>", RegexOptions.Singleline);

    public static HtmlEdit Bold(string selected) => Wrap(selected, "<strong>", "</strong>");

    public static HtmlEdit Italic(string selected) => Wrap(selected, "<em>", "</em>");

    public static HtmlEdit Underline(string selected) => Wrap(selected, "<u>", "</u>");

    public static HtmlEdit Align(string selected, string alignment) =>
        Wrap(selected, $"<div style=\"text-align:{alignment};\">", "</div>");

    public static HtmlEdit Indent(string selected) => Wrap(selected, "<div style=\"margin-left:40px;\">", "</div>");

    public static HtmlEdit FontFamily(string selected, string family) =>
        Wrap(selected, $"<span style=\"font-family:{family};\">", "</span>");

    public static HtmlEdit FontSize(string selected, int size) =>
        Wrap(selected, $"<span style=\"font-size:{size}px;\">", "</span>");

    public static HtmlEdit TextColor(string selected, string hex) =>
        Wrap(selected, $"<span style=\"color:{hex};\">", "</span>");

    public static HtmlEdit Highlight(string selected, string hex) =>
        Wrap(selected, $"<span style=\"background-color:{hex};\">", "</span>");

    /// <summary>Makes each non-blank line of the selection a list item (an empty item when nothing is selected).</summary>
    public static HtmlEdit List(string selected, bool numbered)
    {
        string tag = numbered ? "ol" : "ul";
        string[] lines = selected.Replace("\r\n", "\n").Split('\n')
            .Where(line => line.Trim().Length > 0)
            .ToArray();
        if (lines.Length == 0)
        {
            string open = $"<{tag}>\n<li>";
            return new HtmlEdit(open + $"</li>\n</{tag}>", open.Length, 0);
        }

        string html = $"<{tag}>\n" + string.Concat(lines.Select(line => $"<li>{line.Trim()}</li>\n")) + $"</{tag}>";
        return new HtmlEdit(html, 0, html.Length);
    }

    /// <summary>A line break, with the caret after it.</summary>
    public static HtmlEdit LineBreak() => new("<br />", "<br />".Length, 0);

    /// <summary>Removes every tag from the selection, leaving its text.</summary>
    public static HtmlEdit ClearFormatting(string selected)
    {
        string text = Tag.Replace(selected, "");
        return new HtmlEdit(text, 0, text.Length);
    }

    /// <summary>
    /// The layout recorded on the body's wrapper, or null when the body has none (it then gets the
    /// default layout when sent). A null width is full width.
    /// </summary>
    public static (int? Width, string Position, string? Background)? ReadEmailLayout(string? html)
    {
        Match match = LayoutWrapper.Match(html ?? "");
        if (!match.Success)
        {
            return null;
        }

        int? width = int.TryParse(match.Groups["width"].Value, out int parsed) ? parsed : null;
        string background = match.Groups["background"].Value;
        return (width, match.Groups["position"].Value.ToLowerInvariant(), background.Length > 0 ? background : null);
    }

    /// <summary>Puts the body (without any earlier wrapper) in a wrapper of the given layout.</summary>
    public static string ApplyEmailLayout(string html, int? width, string position, string? background)
    {
        string body = Unwrap(html ?? "");
        position = string.IsNullOrWhiteSpace(position) ? DefaultPosition : position.ToLowerInvariant();
        string style = "";
        if (width is int pixels)
        {
            style += $"max-width:{pixels}px;" + position switch
            {
                "left" => "margin:0 auto 0 0;",
                "right" => "margin:0 0 0 auto;",
                _ => "margin:0 auto;"
            };
        }

        if (!string.IsNullOrWhiteSpace(background))
        {
            style += $"background-color:{background};padding:16px;";
        }

        return $"<div data-email-layout=\"{width};{position};{background}\" style=\"{style}\">{body}</div>";
    }

    /// <summary>The body as sent: in the default layout unless it already has one.</summary>
    public static string WithDefaultLayout(string? html) =>
        ReadEmailLayout(html) is null ? ApplyEmailLayout(html ?? "", DefaultWidth, DefaultPosition, null) : html!;

    /// <summary>Adds <paramref name="addition"/> at the end of the body's content, inside its layout wrapper.</summary>
    public static string AppendToEmailContent(string html, string addition)
    {
        (int? Width, string Position, string? Background)? layout = ReadEmailLayout(html);
        if (layout is not { } value)
        {
            return html + addition;
        }

        return ApplyEmailLayout(Unwrap(html) + addition, value.Width, value.Position, value.Background);
    }

    private static string Unwrap(string html)
    {
        Match match = LayoutWrapper.Match(html);
        return match.Success ? match.Groups["body"].Value : html;
    }

    /// <summary>Wraps the selection; with nothing selected the caret goes between the tags.</summary>
    private static HtmlEdit Wrap(string selected, string open, string close) =>
        selected.Length == 0
            ? new HtmlEdit(open + close, open.Length, 0)
            : new HtmlEdit(open + selected + close, 0, open.Length + selected.Length + close.Length);
}
