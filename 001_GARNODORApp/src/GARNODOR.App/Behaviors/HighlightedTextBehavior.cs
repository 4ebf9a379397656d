/*
 * Renders an attached FormattedText string into a TextBlock as a sequence of styled Runs, and
 * re-renders it whenever either attached property changes. The handler strips paired ** markers to
 * get bold spans, finds keyboard and mouse tokens with a regex, and finds case-insensitive
 * occurrences of the SearchHighlight term. It then cuts the cleaned text at every range edge and
 * styles each piece by the ranges it falls in. All ranges are half-open [Start, End) offsets into
 * the cleaned text, not the raw input.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace GARNODOR.App.Behaviors;

public static class HighlightedTextBehavior
{
    public static readonly DependencyProperty FormattedTextProperty =
        DependencyProperty.RegisterAttached(
            "FormattedText",
            typeof(string),
            typeof(HighlightedTextBehavior),
            new PropertyMetadata(null, OnRelevantPropertyChanged));

    public static string? GetFormattedText(DependencyObject obj)
    {
        return (string?)obj.GetValue(FormattedTextProperty);
    }

    public static void SetFormattedText(DependencyObject obj, string? value)
    {
        obj.SetValue(FormattedTextProperty, value);
    }

    public static readonly DependencyProperty SearchHighlightProperty =
        DependencyProperty.RegisterAttached(
            "SearchHighlight",
            typeof(string),
            typeof(HighlightedTextBehavior),
            new PropertyMetadata(null, OnRelevantPropertyChanged));

    public static string? GetSearchHighlight(DependencyObject obj)
    {
        return (string?)obj.GetValue(SearchHighlightProperty);
    }

    public static void SetSearchHighlight(DependencyObject obj, string? value)
    {
        obj.SetValue(SearchHighlightProperty, value);
    }

    private static void OnRelevantPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only TextBlock targets are rendered; on any other element the values are stored but
        // nothing is drawn.
        if (d is not TextBlock tb) return;
        // Clearing first means empty or null text leaves the block blank instead of keeping stale
        // runs.
        tb.Inlines.Clear();

        var raw = GetFormattedText(tb) ?? string.Empty;
        if (raw.Length == 0) return;

        // Token and search matching run on the cleaned text so their offsets line up with the bold
        // ranges.
        var (clean, boldRanges) = ExtractBoldRanges(raw);
        var tokenRanges = FindMatches(TokenPattern, clean);

        var searchRanges = FindSearchRanges(clean, GetSearchHighlight(tb));

        if (tokenRanges.Count == 0 && searchRanges.Count == 0 && boldRanges.Count == 0)
        {
            tb.Inlines.Add(new Run(clean));
            return;
        }

        // Example: clean text "Press Enter now" (length 15) with the token Enter at [6,11) gives
        // boundaries 0, 6, 11, 15 and so three runs.
        var boundaries = new List<int> { 0, clean.Length };
        boundaries.AddRange(tokenRanges.SelectMany(r => new[] { r.Start, r.End }));
        boundaries.AddRange(searchRanges.SelectMany(r => new[] { r.Start, r.End }));
        boundaries.AddRange(boldRanges.SelectMany(r => new[] { r.Start, r.End }));
        // Distinct drops duplicate cut points where ranges touch or coincide, and sorting puts the
        // segments in text order.
        boundaries = boundaries.Distinct().OrderBy(x => x).ToList();

        for (var i = 0; i < boundaries.Count - 1; i++)
        {
            var start = boundaries[i];
            var end = boundaries[i + 1];
            if (start >= end) continue;

            // Every range edge is a boundary, so each segment lies wholly inside or wholly outside
            // each range, and testing its start is enough.
            var isToken = tokenRanges.Any(r => r.Start <= start && start < r.End);
            var isSearch = searchRanges.Any(r => r.Start <= start && start < r.End);
            var isBold = boldRanges.Any(r => r.Start <= start && start < r.End);
            var run = BuildRun(clean[start..end], isToken, isSearch, isBold);
            tb.Inlines.Add(run);
        }
    }

    /// <summary>
    /// Pairs each ** with the next **; the text between them becomes a bold range measured in
    /// output positions. An unmatched opening ** and everything after it are copied literally.
    /// Example: "a **b** c" gives "a b c" with the range [2,3).
    /// </summary>
    private static (string Clean, List<(int Start, int End)> Ranges) ExtractBoldRanges(string raw)
    {
        var sb = new StringBuilder(raw.Length);
        var ranges = new List<(int Start, int End)>();
        var pos = 0;
        while (pos < raw.Length)
        {
            var openIdx = raw.IndexOf("**", pos, System.StringComparison.Ordinal);
            if (openIdx < 0)
            {
                sb.Append(raw, pos, raw.Length - pos);
                break;
            }

            var closeIdx = raw.IndexOf("**", openIdx + 2, System.StringComparison.Ordinal);
            if (closeIdx < 0)
            {
                sb.Append(raw, pos, raw.Length - pos);
                break;
            }

            sb.Append(raw, pos, openIdx - pos);
            // Read after copying the preceding text, so the offset is a position in the cleaned
            // string.
            var cleanStart = sb.Length;
            sb.Append(raw, openIdx + 2, closeIdx - (openIdx + 2));
            ranges.Add((cleanStart, sb.Length));
            pos = closeIdx + 2;
        }
        return (sb.ToString(), ranges);
    }

    private static List<(int Start, int End)> FindMatches(Regex pattern, string text)
    {
        var result = new List<(int Start, int End)>();
        foreach (Match m in pattern.Matches(text))
        {
            result.Add((m.Index, m.Index + m.Length));
        }
        return result;
    }

    /// <summary>
    /// Null or whitespace-only terms give no ranges. Matches are ordinal, case-insensitive and
    /// non-overlapping because the search resumes after each hit: "aa" in "aaaa" gives [0,2) and
    /// [2,4).
    /// </summary>
    private static List<(int Start, int End)> FindSearchRanges(string text, string? searchTerm)
    {
        var result = new List<(int Start, int End)>();
        if (string.IsNullOrWhiteSpace(searchTerm)) return result;

        var index = 0;
        // index may reach text.Length, which IndexOf accepts; a non-empty term then yields -1 and
        // the loop ends.
        while (index <= text.Length)
        {
            var found = text.IndexOf(searchTerm, index, System.StringComparison.OrdinalIgnoreCase);
            if (found < 0) break;
            result.Add((found, found + searchTerm.Length));
            index = found + searchTerm.Length;
        }
        return result;
    }

    /// <summary>
    /// Token styling wins over plain bold. The search style is applied last, so on overlapping
    /// segments its brushes and weight replace the token colours. Brushes are resource references,
    /// so they follow resource changes at runtime.
    /// </summary>
    private static Run BuildRun(string content, bool isToken, bool isSearchMatch, bool isBold)
    {
        var run = new Run(content);

        if (isToken)
        {
            run.FontFamily = new FontFamily("Consolas");
            run.FontWeight = FontWeights.Bold;
            run.SetResourceReference(TextElement.ForegroundProperty, "PrimaryBrush");
        }
        else if (isBold)
        {
            run.FontWeight = FontWeights.Bold;
        }

        if (isSearchMatch)
        {
            run.SetResourceReference(TextElement.BackgroundProperty, "PrimaryLightBrush");
            run.SetResourceReference(TextElement.ForegroundProperty, "PrimaryDarkBrush");
            run.FontWeight = FontWeights.Bold;
        }

        return run;
    }

    /// <summary>
    /// Longer alternatives come first, so "Enter / F2" and "Ctrl + K" match as single tokens rather
    /// than just Enter or nothing.
    /// </summary>
    private static readonly Regex TokenPattern = new Regex(
        @"\b(Ctrl\s*\+\s*K|Enter\s*/\s*F2|Double-click|Right-click|F11|F2\b|Esc\b|Enter\b|Click\b)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
