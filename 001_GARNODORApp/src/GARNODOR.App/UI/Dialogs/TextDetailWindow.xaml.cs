using System;
using System.Windows;
using System.Windows.Input;
using GARNODOR.App.Helpers;

namespace GARNODOR.App.Views.Dialogs;

public partial class TextDetailWindow : Window
{
    /// <summary>
    /// Holds the HTML document until the window has loaded and WebView2 is initialised. It stays
    /// null in plain-text mode.
    /// </summary>
    private string? pendingHtml;

    /// <summary>Small reusable modal showing long, read-only text.</summary>
    /// <param name="subtitle">Optional line shown under the title; hidden when blank.</param>
    /// <param name="isHtml">whether the content is HTML and should be rendered as formatted content</param>
    /// <param name="htmlHeading">Optional heading rendered above the HTML body.</param>
    /// <param name="large">Larger window (~92×92% of the owner's work area, centred) for browsing long blocks like bank info or full quotation HTML.</param>
    public TextDetailWindow(string title, string content, string? subtitle = null, bool isHtml = false, string? htmlHeading = null, bool large = false)
    {
        InitializeComponent();
        TitleText.Text = title;
        if (string.IsNullOrWhiteSpace(subtitle))
        {
            SubtitleText.Visibility = Visibility.Collapsed;
        }
        else
        {
            SubtitleText.Text = subtitle;
        }

        if (isHtml)
        {
            PlainTextScroller.Visibility = Visibility.Collapsed;
            HtmlContent.Visibility = Visibility.Visible;
            // Force uniform left padding on every HTML layout level — otherwise the WebView2
            // body's own UA margin plus the source HTML's `body/p { margin }` rule drift the
            // heading text and its divider line out of left-alignment with body content.
            // Top/bottom + side margins all zeroed; the inner #detail-content
            // wrapper owns horizontal padding so the heading and body share a single left edge.
            var heading = string.IsNullOrWhiteSpace(htmlHeading)
                ? ""
                : $"<div style=\"font-size:17px;font-weight:700;color:#111827;margin:0 0 8px 0;padding:0;\">{System.Net.WebUtility.HtmlEncode(htmlHeading)}</div>" +
                  "<hr style=\"border:none;border-top:1px solid #e5e7eb;margin:0 0 14px 0;\"/>";
            pendingHtml =
                "<!DOCTYPE html><html><head><meta charset='utf-8'><style>" +
                "*{box-sizing:border-box;}" +
                "html,body{margin:0;padding:0;}" +
                "body{font-family:'Segoe UI',Arial,sans-serif;font-size:14px;color:#111827;line-height:1.5;}" +
                "#detail-content{padding:16px 18px;}" +
                "p{margin:0 0 10px 0;}" +
                "</style></head><body><div id=\"detail-content\">" + heading + content + "</div></body></html>";
            // Rendering waits for Loaded because the WebView2 core is created asynchronously. The
            // constructor can only prepare the document string.
            Loaded += TextDetailWindow_Loaded;
        }
        else
        {
            ContentText.Text = content;
        }

        // WPF refuses an Owner that has not been shown, or the window itself, so ownership is
        // taken only from a loaded main window that is a different window.
        if (Application.Current?.MainWindow is { IsLoaded: true } main && main != this)
        {
            Owner = main;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // "Large" mode re-centres the dialog and sizes it to ~92% of the owner's work area
        // (or the primary screen's work area when there is no owner).
        if (large)
        {
            // Example: a 1920×1040 work area gives 1766.4×956.8, offset 76.8 from the left edge
            // and 41.6 from the top edge.
            var parent = Owner != null ? WindowFit.WorkArea(Owner) : SystemParameters.WorkArea;
            Width = parent.Width * 0.92;
            Height = parent.Height * 0.92;
            // Manual placement is required, or the startup location chosen above would override
            // the computed Left and Top.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = parent.Left + (parent.Width - Width) / 2;
            Top = parent.Top + (parent.Height - Height) / 2;
        }
    }

    /// <summary>Builds and shows the dialog modally in one step.</summary>
    public static void Show(string title, string content, string? subtitle = null, bool isHtml = false, string? htmlHeading = null, bool large = false)
    {
        // Blocks until the dialog closes; there is no result to return.
        new TextDetailWindow(title, content, subtitle, isHtml, htmlHeading, large).ShowDialog();
    }

    /// <summary>Initialises WebView2 once the window is loaded and renders the pending HTML.</summary>
    private async void TextDetailWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await HtmlContent.EnsureCoreWebView2Async();
            // A failure to attach the picture preview is ignored so the HTML still renders.
            try { LocalPicturePreview.Attach(HtmlContent.CoreWebView2); } catch { }
            if (pendingHtml != null)
            {
                HtmlContent.CoreWebView2.NavigateToString(pendingHtml);
            }
        }
        catch (Exception ex)
        {
            // WebView2 runtime missing / failed to init — show the error as plain text rather than a blank window.
            PlainTextScroller.Visibility = Visibility.Visible;
            // Falls back to the plain-text view so the window is never left blank.
            HtmlContent.Visibility = Visibility.Collapsed;
            ContentText.Text = "(Could not render formatted content: " + ex.Message + ")";
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }
}
