/*
 * Turns email HTML into a WPF FlowDocument for plain preview display, with an optional bold
 * heading and rule at the top. STYLE and SCRIPT elements are first cut out by a case-insensitive
 * string scan. A single left-to-right pass then splits the rest into tags and text runs, with no
 * DOM. Block tags close the current paragraph, BR adds a line break, and counters for bold and
 * italic nesting decide how each text run is wrapped. Paragraphs that hold only whitespace are
 * dropped, and an empty placeholder paragraph is added when nothing visible is produced.
 */
using System;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace GARNODOR.App.Views.Dialogs
{
    /// <summary>
    /// Lightweight HTML→FlowDocument converter that recognizes a small subset of
    /// tags: DIV, P and HR start new paragraphs, BR inserts a line break, and
    /// B/STRONG and I/EM apply bold and italic. STYLE and SCRIPT elements are
    /// removed with their content; all other tags are ignored and only their
    /// inner text is kept.
    /// </summary>
    public static class SimpleHtmlToFlowDocument
    {
        /// <summary>
        /// Null or whitespace html returns right after the optional heading, with one empty
        /// paragraph added.
        /// </summary>
        public static FlowDocument Convert(string? html, string? heading = null)
        {
            var document = new FlowDocument
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                LineHeight = 18,
                PagePadding = new Thickness(0),
            };

            // The heading is followed by an empty paragraph whose bottom border serves as the
            // divider.
            if (!string.IsNullOrWhiteSpace(heading))
            {
                document.Blocks.Add(new Paragraph(new Run(heading))
                {
                    FontSize = 17,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x11, 0x18, 0x27)),
                    LineHeight = 22,
                    Margin = new Thickness(0, 0, 0, 4),
                });
                document.Blocks.Add(new Paragraph()
                {
                    Margin = new Thickness(0, 0, 0, 12),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB)),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                });
            }

            if (string.IsNullOrWhiteSpace(html))
            {
                document.Blocks.Add(new Paragraph(new Run(""))); // visible spacer
                return document;
            }

            // Strip out <style> and <script> blocks entirely (their content would otherwise bleed into the document).
            var withoutStyleScript = RemoveElementAndContent(html, "style");
            // Elements are removed in two passes, so style blocks are gone before script blocks
            // are searched.
            withoutStyleScript = RemoveElementAndContent(withoutStyleScript, "script");

            // Walk through the html literally, splitting on tag delimiters. We don't try to build real DOM —
            // we only need block-vs-inline tracking plus inline styling for bold/italic.
            var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 6), LineHeight = 18 };
            // paragraphHasContent guards the current paragraph, anyContent covers the whole
            // document, and blocksCreated counts only body paragraphs, not the heading.
            var paragraphHasContent = false;
            var anyContent = false;
            int blocksCreated = 0;

            int index = 0;
            // Counters rather than flags, so nested tags such as <b><b>x</b></b> keep bold on
            // until the last close. A stray close tag can push a counter below zero, which then
            // turns the styling off.
            int strongDepth = 0;
            int italicDepth = 0;
            while (index < withoutStyleScript.Length)
            {
                char c = withoutStyleScript[index];
                if (c == '<')
                {
                    // Tag — find its end.
                    var tagEnd = withoutStyleScript.IndexOf('>', index);
                    // A '<' with no later '>' ends the scan, and the text from that point on is
                    // dropped.
                    if (tagEnd < 0) break;
                    var tag = withoutStyleScript.Substring(index + 1, tagEnd - index - 1).Trim();
                    var isClosing = tag.StartsWith("/");
                    // Takes the word before the first whitespace, trims a trailing slash and
                    // lowercases it. For example, "<P class='x'>" gives "p", "<br/>" gives "br"
                    // and "</B>" gives "b" with isClosing set.
                    var name = (isClosing ? tag.Substring(1) : tag).Split(new[] { ' ', '\t', '\n', '\r' }, 2)[0].TrimEnd('/').ToLowerInvariant();

                    switch (name)
                    {
                        // Opening and closing block tags both break the paragraph, so
                        // "<p>a</p><p>b</p>" yields two paragraphs. A paragraph with no visible
                        // text is discarded instead of added.
                        case "div":
                        case "hr":
                        case "p":
                            // Block-level: emit current paragraph and start a new one.
                            if (paragraphHasContent)
                            {
                                document.Blocks.Add(paragraph);
                                blocksCreated++;
                            }
                            paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 6), LineHeight = 18 };
                            paragraphHasContent = false;
                            break;
                        case "br":
                            // A line break alone does not mark the paragraph as having content.
                            paragraph.Inlines.Add(new LineBreak());
                            break;
                        case "strong":
                        case "b":
                            strongDepth += isClosing ? -1 : 1;
                            break;
                        case "em":
                        case "i":
                            italicDepth += isClosing ? -1 : 1;
                            break;
                    }
                    index = tagEnd + 1;
                }
                else
                {
                    // Text run.
                    var next = withoutStyleScript.IndexOf('<', index);
                    var raw = next < 0 ? withoutStyleScript.Substring(index) : withoutStyleScript.Substring(index, next - index);
                    index = next < 0 ? withoutStyleScript.Length : next;
                    // Entities are decoded before the visibility check, so "&nbsp;" counts as
                    // whitespace. Whitespace-only runs are still added, to keep spacing, but do
                    // not mark the paragraph as having content.
                    var decoded = WebUtility.HtmlDecode(raw);
                    if (decoded.Length == 0) continue;
                    var trimmed = decoded.Trim().Trim('\u00A0');
                    if (trimmed.Length > 0) { paragraphHasContent = true; anyContent = true; }
                    Inline inline = new Run(decoded);
                    if (strongDepth > 0) inline = new Bold(inline);
                    // Bold is applied first and italic outside it, so text that is both becomes
                    // Italic(Bold(Run)).
                    if (italicDepth > 0) inline = new Italic(inline);
                    paragraph.Inlines.Add(inline);
                }
            }

            // Flushes the last paragraph, because text after the final block tag has no closing
            // block tag to emit it.
            if (paragraphHasContent)
            {
                document.Blocks.Add(paragraph);
                blocksCreated++;
            }

            // The placeholder is added only when no body paragraph was added and no visible text
            // was seen.
            if (blocksCreated == 0 && !anyContent)
            {
                // Empty preview — visible placeholder so the pane doesn't look broken
                document.Blocks.Add(new Paragraph(new Run("")));
            }

            return document;
        }

        /// <summary>
        /// Copies html and skips each tagName element from its opening tag through the '&gt;' of
        /// its closing tag. For example, "a&lt;style&gt;x{}&lt;/style&gt;b" becomes "ab".
        /// </summary>
        private static string RemoveElementAndContent(string html, string tagName)
        {
            var sb = new StringBuilder(html.Length);
            var start = 0;
            while (start < html.Length)
            {
                var open = html.IndexOf("<" + tagName, start, StringComparison.OrdinalIgnoreCase);
                while (open >= 0)
                {
                    var afterName = open + 1 + tagName.Length;
                    // Accepts a match only when the name is followed by '>', whitespace or '/', so
                    // "<styles" is not treated as "<style". A match at the very end of the string
                    // counts as a boundary.
                    char boundary = afterName < html.Length ? html[afterName] : '>';
                    if (boundary == '>' || boundary == ' ' || boundary == '\t' || boundary == '\n' || boundary == '\r' || boundary == '/')
                        break;
                    open = html.IndexOf("<" + tagName, open + 1, StringComparison.OrdinalIgnoreCase);
                }

                if (open < 0)
                {
                    sb.Append(html, start, html.Length - start);
                    break;
                }
                sb.Append(html, start, open - start);
                var openEnd = html.IndexOf('>', open);
                // An opening tag with no '>' ends the scan, so it and everything after it are left
                // out of the result.
                if (openEnd < 0) break;
                var closeTag = "</" + tagName;
                var close = html.IndexOf(closeTag, openEnd, StringComparison.OrdinalIgnoreCase);
                // With no closing tag, only the opening tag is removed, and scanning resumes after
                // it with the element's text kept.
                if (close < 0)
                {
                    start = openEnd + 1;
                    continue;
                }
                var closeEnd = html.IndexOf('>', close);
                // A closing tag with no '>' removes everything after it.
                start = closeEnd < 0 ? html.Length : closeEnd + 1;
            }
            return sb.ToString();
        }
    }
}
