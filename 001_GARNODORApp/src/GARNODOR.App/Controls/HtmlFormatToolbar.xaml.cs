using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GARNODOR.App.Helpers;
using GARNODOR.App.Views.Marketing;

namespace GARNODOR.App.Controls;

/// <summary>
/// A formatting toolbar bound to the <see cref="Target"/> TextBox of an HTML editor. Each formatting
/// button transforms the TextBox's selected text with one of the <see cref="HtmlFormatting"/> helpers and
/// selects the new text back, so formatting can be chained. The e-mail layout pickers (width, position,
/// background) rewrite the whole text and follow the layout read back from it.
/// </summary>
public partial class HtmlFormatToolbar : UserControl
{
    public HtmlFormatToolbar()
    {
        InitializeComponent();
        FontCombo.ItemsSource = HtmlFormatting.Fonts.Select(f => new ToolbarChoice(f.Label, f.Family)).ToList();
        // Values are integer strings, parsed back with Int32.Parse in SizeCombo_SelectionChanged.
        SizeCombo.ItemsSource = HtmlFormatting.FontSizes.Select(s => new ToolbarChoice($"{s}", s.ToString())).ToList();
        ColorCombo.ItemsSource = HtmlFormatting.TextColors.Select(c => new ToolbarChoice(c.Name, c.Hex, ToBrush(c.Hex))).ToList();
        HighlightCombo.ItemsSource = HtmlFormatting.HighlightColors.Select(c => new ToolbarChoice(c.Name, c.Hex, ToBrush(c.Hex))).ToList();
        // The empty value stands for full width and maps to a null width in
        // EmailLayoutCombo_SelectionChanged.
        var layoutWidths = new List<ToolbarChoice> { new("Full width", "") };
        // Labels 600 as the default, matching the "600" that SyncEmailLayoutCombos assumes when
        // the text has no layout.
        layoutWidths.AddRange(HtmlFormatting.EmailWidths.Select(w => new ToolbarChoice(w == 600 ? $"{w} px (default)" : $"{w} px", w.ToString())));
        EmailWidthCombo.ItemsSource = layoutWidths;
        // Values are lower-cased to match the positions compared in SyncEmailLayoutCombos, where
        // "center" is the fallback.
        EmailPositionCombo.ItemsSource = HtmlFormatting.EmailPositions.Select(p => new ToolbarChoice(p, p.ToLowerInvariant())).ToList();
        // The empty value means no background and becomes null when the layout is applied.
        var layoutBackgrounds = new List<ToolbarChoice> { new("None", "", System.Windows.Media.Brushes.Transparent) };
        layoutBackgrounds.AddRange(HtmlFormatting.EmailBackgrounds.Select(c => new ToolbarChoice(c.Name, c.Hex, ToBrush(c.Hex))));
        EmailBackgroundCombo.ItemsSource = layoutBackgrounds;
        SyncEmailLayoutCombos();
    }

    /// <summary>The TextBox the buttons act on (typically the bound template body TextBox).</summary>
    public TextBox? Target
    {
        get => (TextBox?)GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    public static readonly DependencyProperty TargetProperty = DependencyProperty.Register(
        nameof(Target), typeof(TextBox), typeof(HtmlFormatToolbar), new PropertyMetadata(null, OnTargetChanged));

    private Int32? savedStart;
    private Int32 savedLength;
    private Boolean resettingCombo;

    private static void OnTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var toolbar = (HtmlFormatToolbar)d;
        if (e.OldValue is TextBox oldBox)
        {
            oldBox.LostKeyboardFocus -= toolbar.Target_LostKeyboardFocus;
            oldBox.TextChanged -= toolbar.Target_TextChanged;
        }
        if (e.NewValue is TextBox newBox)
        {
            newBox.LostKeyboardFocus += toolbar.Target_LostKeyboardFocus;
            newBox.TextChanged += toolbar.Target_TextChanged;
        }
        toolbar.savedStart = null; // no selection known for the new target
        toolbar.SyncEmailLayoutCombos();
    }

    /// <summary>Remembers the editor's selection as it loses keyboard focus (focus about to move to the toolbar).</summary>
    private void Target_LostKeyboardFocus(Object sender, KeyboardFocusChangedEventArgs e)
    {
        if (Target is not TextBox box) return;
        savedStart = box.SelectionStart;
        savedLength = box.SelectionLength;
    }

    /// <summary>
    /// Clears the saved selection once the text changes while the box doesn't have keyboard focus
    /// (e.g. a field was inserted from elsewhere) - a surviving saved selection would then make the next
    /// toolbar button wrap the wrong text as if it were a selection.
    /// </summary>
    private void Target_TextChanged(Object sender, TextChangedEventArgs e)
    {
        if (Target is TextBox box && !box.IsKeyboardFocusWithin) savedStart = null;
        SyncEmailLayoutCombos();
    }

    private void SyncEmailLayoutCombos()
    {
        if (EmailWidthCombo?.ItemsSource == null || EmailPositionCombo?.ItemsSource == null || EmailBackgroundCombo?.ItemsSource == null) return;
        var read = HtmlFormatting.ReadEmailLayout(Target?.Text);
        // No layout found means the default 600 px width; a layout without a width means full
        // width (""). For example, a layout with a null width selects "Full width".
        var widthValue = read.HasValue ? read.Value.Width?.ToString() ?? "" : "600";
        var positionValue = read?.Position ?? "center";
        var backgroundValue = read?.Background ?? "";

        // Guards against re-entry: setting SelectedItem below raises
        // EmailLayoutCombo_SelectionChanged, which would otherwise rewrite the text from a
        // half-updated set of combos.
        syncingEmailLayout = true;
        try
        {
            var widths = (List<ToolbarChoice>)EmailWidthCombo.ItemsSource;
            // A width read from the text that is not among the choices, such as 640, is appended
            // as "640 px" so that the First call below always finds a match.
            if (widths.All(c => c.Value != widthValue))
            {
                widths = widths.Append(new ToolbarChoice(widthValue + " px", widthValue)).ToList();
                EmailWidthCombo.ItemsSource = widths;
            }
            var backgrounds = (List<ToolbarChoice>)EmailBackgroundCombo.ItemsSource;
            // Case-insensitive, so a background written as "#ffffff" still matches a "#FFFFFF"
            // choice instead of being appended again.
            if (backgrounds.All(c => !string.Equals(c.Value, backgroundValue, StringComparison.OrdinalIgnoreCase)))
            {
                backgrounds = backgrounds.Append(new ToolbarChoice(backgroundValue, backgroundValue, ToBrush(backgroundValue))).ToList();
                EmailBackgroundCombo.ItemsSource = backgrounds;
            }
            EmailWidthCombo.SelectedItem = widths.First(c => c.Value == widthValue);
            // An unrecognised position leaves the combo with no selection.
            EmailPositionCombo.SelectedItem = ((List<ToolbarChoice>)EmailPositionCombo.ItemsSource).FirstOrDefault(c => c.Value == positionValue);
            EmailBackgroundCombo.SelectedItem = backgrounds.First(c => string.Equals(c.Value, backgroundValue, StringComparison.OrdinalIgnoreCase));
            // Position only applies to a fixed width, so it is disabled while "Full width" ("") is
            // selected.
            EmailPositionCombo.IsEnabled = widthValue.Length > 0;
        }
        finally
        {
            syncingEmailLayout = false;
        }
    }

    private Boolean syncingEmailLayout;

    private void EmailLayoutCombo_SelectionChanged(Object sender, SelectionChangedEventArgs e)
    {
        if (syncingEmailLayout || Target is not { } box || EmailWidthCombo.SelectedItem is not ToolbarChoice widthChoice) return;
        var width = Int32.TryParse(widthChoice.Value, out var parsedWidth) ? parsedWidth : (Int32?)null;
        var position = (EmailPositionCombo.SelectedItem as ToolbarChoice)?.Value ?? "center";
        var background = (EmailBackgroundCombo.SelectedItem as ToolbarChoice)?.Value;
        // An empty value ("None") is passed as null.
        if (String.IsNullOrEmpty(background)) background = null;

        var source = box.Text ?? "";
        var updated = HtmlFormatting.ApplyEmailLayout(source, width, position, background);
        // Nothing changed, so the combos are re-synced to what the text actually holds instead of
        // keeping a choice the text does not reflect.
        if (updated == source)
        {
            SyncEmailLayoutCombos();
            return;
        }

        // The whole text is replaced through the selection with the box focused. The caret then
        // goes to the start, and the saved selection is dropped because its offsets no longer
        // match the rewritten text.
        box.Focus();
        box.SelectAll();
        box.SelectedText = updated;
        box.Select(0, 0);
        savedStart = null;
        SyncEmailLayoutCombos();
    }

    /// <summary>
    /// Resolves the box's selection as a start-offset and length: the live selection when the box has keyboard
    /// focus; otherwise the saved selection when its start is within the current text (its length clamped to
    /// the text); otherwise a zero-length selection at the end of the text.
    /// </summary>
    private (Int32 Start, Int32 Length) ResolveSelection(TextBox box)
    {
        var textLength = (box.Text ?? "").Length;
        if (box.IsKeyboardFocusWithin) return (box.SelectionStart, box.SelectionLength);
        // A saved start beyond the current text is discarded. The length is clamped to what
        // remains: with a text length of 10, a saved start of 8 and a length of 5 resolve to (8,
        // 2).
        if (savedStart is { } start && start <= textLength)
        {
            return (start, Math.Min(savedLength, textLength - start));
        }
        return (textLength, 0);
    }

    // ----- text formatting (style runs) -----
    private void Apply(Func<String, HtmlEdit> action)
    {
        if (Target is not { } box) return;
        var (start, length) = ResolveSelection(box);
        // Focus comes before Select, and the resolved selection is reapplied after focusing so
        // that SelectedText reads the intended range.
        box.Focus();
        box.Select(start, length);
        var edit = action(box.SelectedText ?? "");
        box.SelectedText = edit.Text;
        // The edit's selection offsets are relative to the replaced range. With start 5 and
        // SelectStart 3, the new selection begins at 8.
        box.Select(start + edit.SelectStart, edit.SelectLength);
        // Saved so that the next button or picker acts on the new selection even if the box loses
        // focus in between.
        savedStart = box.SelectionStart;
        savedLength = box.SelectionLength;
    }

    private void Bold_Click(Object sender, RoutedEventArgs e) => Apply(HtmlFormatting.Bold);
    private void Italic_Click(Object sender, RoutedEventArgs e) => Apply(HtmlFormatting.Italic);
    private void Underline_Click(Object sender, RoutedEventArgs e) => Apply(HtmlFormatting.Underline);
    private void AlignLeft_Click(Object sender, RoutedEventArgs e) => Apply(s => HtmlFormatting.Align(s, "left"));
    private void AlignCenter_Click(Object sender, RoutedEventArgs e) => Apply(s => HtmlFormatting.Align(s, "center"));
    private void AlignRight_Click(Object sender, RoutedEventArgs e) => Apply(s => HtmlFormatting.Align(s, "right"));
    private void Indent_Click(Object sender, RoutedEventArgs e) => Apply(HtmlFormatting.Indent);
    private void BulletList_Click(Object sender, RoutedEventArgs e) => Apply(s => HtmlFormatting.List(s, false));
    private void NumberedList_Click(Object sender, RoutedEventArgs e) => Apply(s => HtmlFormatting.List(s, true));
    private void LineBreak_Click(Object sender, RoutedEventArgs e) => Apply(_ => HtmlFormatting.LineBreak());
    private void ClearFormatting_Click(Object sender, RoutedEventArgs e) => Apply(HtmlFormatting.ClearFormatting);

    // ----- pickers (apply on selection change) -----
    private void FontCombo_SelectionChanged(Object sender, SelectionChangedEventArgs e) =>
        ApplyChoice(FontCombo, choice => s => HtmlFormatting.FontFamily(s, choice.Value));

    private void SizeCombo_SelectionChanged(Object sender, SelectionChangedEventArgs e) =>
        ApplyChoice(SizeCombo, choice => s => HtmlFormatting.FontSize(s, Int32.Parse(choice.Value)));

    private void ColorCombo_SelectionChanged(Object sender, SelectionChangedEventArgs e) =>
        ApplyChoice(ColorCombo, choice => s => HtmlFormatting.TextColor(s, choice.Value));

    private void HighlightCombo_SelectionChanged(Object sender, SelectionChangedEventArgs e) =>
        ApplyChoice(HighlightCombo, choice => s => HtmlFormatting.Highlight(s, choice.Value));

    /// <summary>Applies the picked choice's HTML transform, then resets the combo so the same item can be re-picked.</summary>
    private void ApplyChoice(ComboBox combo, Func<ToolbarChoice, Func<String, HtmlEdit>> build)
    {
        // resettingCombo skips the SelectionChanged raised by the deferred reset to -1 below.
        if (resettingCombo || combo.SelectedItem is not ToolbarChoice choice) return;
        Apply(build(choice));
        // Clear the combo's selection so the selection-change event still fires if the same colour/
        // size is picked twice.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            resettingCombo = true;
            try { combo.SelectedIndex = -1; }
            finally { resettingCombo = false; }
        }));
    }

    // ----- inserts -----
    private void Link_Click(Object sender, RoutedEventArgs e)
    {
        if (Target is not { } box) return;
        var (start, length) = ResolveSelection(box);
        // ResolveSelection keeps start and length within the text, so Substring stays in range.
        var selected = (box.Text ?? "").Substring(start, length);
        var window = new InsertLinkWindow(selected) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() != true) return;
        savedStart = start;
        savedLength = length; // restore the selection resolved before the dialog so the link wraps the intended text
        var html = window.ResultHtml;
        // The link HTML replaces the selection, and the caret is placed right after it.
        Apply(_ => new HtmlEdit(html, html.Length, 0));
    }

    private void Picture_Click(Object sender, RoutedEventArgs e)
    {
        if (Target is not { } box) return;
        var (start, length) = ResolveSelection(box);
        var window = new InsertPictureWindow { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() != true) return;
        savedStart = start;
        savedLength = length; // see Link_Click - restore the selection resolved before the dialog
        var picture = window.Result;
        Apply(_ => picture);
    }

    /// <summary>A dropdown entry: a display Name, an HTML Value, and an optional preview Brush (colours).</summary>
    public sealed record ToolbarChoice(String Name, String Value, Brush? Brush = null);

    private static Brush ToBrush(String hex)
    {
        // ConvertFromString throws on a string that is not a colour. Freezing makes the brush
        // immutable so it can be shared.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
        brush.Freeze();
        return brush;
    }
}
