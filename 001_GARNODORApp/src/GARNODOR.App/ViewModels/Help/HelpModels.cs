using System.Text.RegularExpressions;

namespace GARNODOR.App.ViewModels.Help;

/// <summary>
/// one rendered slice of the Help page - its title, group, bullets, shortcuts and
/// swatches are matched against the search box (case-insensitive) to decide whether
/// the section renders at all.
/// </summary>
public sealed class HelpSection
{
    /// <summary>
    /// Every text field defaults to empty and each list to an empty array, so Matches and the Has*
    /// flags work on a section that sets none of them.
    /// </summary>
    public string Group { get; init; } = "";
    public string Title { get; init; } = "";
    public string Icon { get; init; } = "•";

    /// <summary>
    /// true when <see cref="Icon"/> is a glyph from the symbol font rather than plain text.
    /// </summary>
    public bool IconUsesSymbolFont { get; init; }

    public IReadOnlyList<string> Points { get; init; } = Array.Empty<string>();
    public IReadOnlyList<HelpShortcut> Shortcuts { get; init; } = Array.Empty<HelpShortcut>();
    public IReadOnlyList<HelpColorSwatch> ColorSwatches { get; init; } = Array.Empty<HelpColorSwatch>();

    public bool HasShortcuts => Shortcuts.Count > 0;
    public bool HasColorSwatches => ColorSwatches.Count > 0;

    /// <summary>
    /// empty search shows every section - otherwise a section only renders if its title,
    /// group (as a whole word), any bullet, shortcut description/keys, or color label
    /// contains the term.
    /// </summary>
    public bool Matches(string searchText)
    {
        // Whitespace-only input counts as empty, so typing spaces alone still shows every section.
        if (string.IsNullOrWhiteSpace(searchText)) return true;

        // The term is not trimmed, so a leading or trailing space has to match too. Everything
        // except Group is a plain substring test: "port" matches the title "Import".
        return Title.Contains(searchText, StringComparison.OrdinalIgnoreCase)
            || GroupMatchesWholeWord(searchText)
            || Points.Any(p => p.Contains(searchText, StringComparison.OrdinalIgnoreCase))
            || Shortcuts.Any(s =>
                   s.Keys.Contains(searchText, StringComparison.OrdinalIgnoreCase)
                || s.Description.Contains(searchText, StringComparison.OrdinalIgnoreCase))
            || ColorSwatches.Any(c => c.Label.Contains(searchText, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The term is escaped so characters like "+" or "." match literally. The \b anchors mean
    /// "Edit" matches the group "Edit Tools" but not "Editing".
    /// </summary>
    private bool GroupMatchesWholeWord(string searchText) =>
        Regex.IsMatch(
            Group,
            $@"\b{Regex.Escape(searchText)}\b",
            RegexOptions.IgnoreCase);
}

/// <summary>
/// a keyboard chord and what it does.
/// </summary>
public sealed class HelpShortcut
{
    public string Keys { get; init; } = "";
    public string Description { get; init; } = "";
}

/// <summary>
/// one swatch/example pairing in a help section.
/// </summary>
public sealed class HelpColorSwatch
{
    public string Label { get; init; } = "";
    public string Tier { get; init; } = "";
}
