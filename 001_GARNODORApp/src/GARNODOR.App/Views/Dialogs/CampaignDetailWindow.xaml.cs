/*
 * Shows one sent email campaign in a modal window: a header with status and counts, the email body
 * rendered in WebView2, and a paged grid of recipients with their open history. The constructor
 * fills the header, groups open events by recipient, sorts the recipients and wraps them in a
 * PagedCollection that drives both the grid and the pager. The body is held back until the Loaded
 * event, which starts WebView2 and then navigates to one HTML page built from the subject heading
 * and the stored body. Each grid row is a CampaignRecipientOpens, which takes the newest open
 * event from its list.
 */
using GARNODOR.App.Controls;
using GARNODOR.App.Services;
using GARNODOR.App.ViewModels;
using GARNODOR.Core.Marketing;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Web.WebView2.Wpf;
using System.Net;

namespace GARNODOR.App.Views.Dialogs
{
    /// <summary>
    /// Modern read-only view of a single campaign with a paginated recipients
    /// grid. Renders the email body through WebView2, with the subject heading
    /// prepended as a styled bold title.
    /// </summary>
    public partial class CampaignDetailWindow : Window
    {
        private readonly string subjectHeading;
        private readonly PagedCollection<CampaignRecipientOpens> recipientsPage;
        /// <summary>
        /// Inserted into the page below as markup, without encoding, so its tags render as
        /// formatting; only the subject heading is encoded.
        /// </summary>
        private readonly string bodyHtml;

        public CampaignDetailWindow(EmailCampaign campaign, List<EmailCampaignRecipient> recipients, List<EmailOpenEvent> openEvents)
        {
            InitializeComponent();
            TitleText.Text = campaign.Name;

            // Uses StartedAt when it has a value and falls back to CreatedAt, so a campaign that
            // never started shows its creation time under "Sent".
            string sentDate = campaign.StartedAt.HasValue
                ? AppTimeZoneContext.FormatUtc(campaign.StartedAt.Value, "MMM d, yyyy h:mm tt")
                : AppTimeZoneContext.FormatUtc(campaign.CreatedAt, "MMM d, yyyy h:mm tt");
            SubtitleText.Text =
                $"Status: {campaign.Status}  •  Sent: {sentDate}  •  " +
                $"Recipients: {campaign.TotalRecipients:N0}  •  Sent: {campaign.SentCount:N0}  •  " +
                $"Failed: {campaign.FailedCount:N0}  •  Skipped: {campaign.SkippedCount:N0}";

            subjectHeading = campaign.Subject;
            bodyHtml = campaign.BodyHtml;

            // Build the per-recipient grid (sorted by open count desc) and the parallel
            // "last opened with" lookup from the existing per-campaign open events.
            var opensByRecipient = openEvents
                .GroupBy(x => x.RecipientId)
                .ToDictionary(g => g.Key, g => (IReadOnlyList<EmailOpenEvent>)g.OrderByDescending(x => x.OpenedAtUtc).ToList());

            // Rows sort by OpenCount descending, then by BusinessName ignoring case. For example,
            // (5, "Zed"), (3, "beta") and (3, "Alpha") come out as Zed, Alpha, beta. Each
            // recipient's opens are listed newest first, and a recipient with no events gets an
            // empty array.
            var gridRows = recipients
                .OrderByDescending(r => r.OpenCount)
                .ThenBy(r => r.BusinessName, System.StringComparer.OrdinalIgnoreCase)
                .Select(r => new CampaignRecipientOpens(
                    r,
                    opensByRecipient.TryGetValue(r.Id, out var opens) ? opens : System.Array.Empty<EmailOpenEvent>()))
                .ToList();

            recipientsPage = new PagedCollection<CampaignRecipientOpens>(new ObservableCollection<CampaignRecipientOpens>(gridRows), 25);
            // The grid and the pager control bind to the same PagedCollection, so moving between
            // pages changes which rows the grid shows.
            RecipientsGrid.ItemsSource = recipientsPage.Items;
            RecipientsPager.DataContext = recipientsPage.Pager;

            // Body rendering waits for Loaded, where WebView2 is initialized before navigation.
            Loaded += CampaignDetailWindow_Loaded;

            // The window becomes owned by the main window only when that window is loaded and is
            // not this window; otherwise it centers on the screen.
            if (Application.Current?.MainWindow is { IsLoaded: true } main && main != this)
                Owner = Application.Current.MainWindow;
            else
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        /// <summary>
        /// An async void handler, so every failure has to be caught here; any exception swaps the
        /// browser for the fallback text.
        /// </summary>
        private async void CampaignDetailWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // CoreWebView2 is null until this await completes, and NavigateToString needs it.
                await ContentBrowser.EnsureCoreWebView2Async();
                // A blank or whitespace subject gives no heading; otherwise the subject is
                // HTML-encoded, so characters such as '<' show as text, and a rule follows it.
                string headingBlock = string.IsNullOrWhiteSpace(subjectHeading)
                    ? ""
                    : $"<div style=\"font-size:17px;font-weight:700;color:#111827;margin:0 0 8px 0;padding:0;\">{WebUtility.HtmlEncode(subjectHeading)}</div>" +
                      "<hr style=\"border:none;border-top:1px solid #e5e7eb;margin:0 0 14px 0;\"/>";

                // A fixed page shell with base font and spacing styles; the heading and body go
                // into the single #detail-content div.
                string shell =
                    "<!DOCTYPE html><html><head>" +
                    "<meta charset='utf-8'>" +
                    "<style>" +
                    "*{box-sizing:border-box;}" +
                    "html,body{margin:0;padding:0;}" +
                    "body{font-family:'Segoe UI',Arial,sans-serif;font-size:14px;color:#111827;line-height:1.5;}" +
                    "#detail-content{padding:16px 18px;}" +
                    "p{margin:0 0 10px 0;}" +
                    "</style></head><body>" +
                    "<div id=\"detail-content\">" + headingBlock + bodyHtml + "</div>" +
                    "</body></html>";

                ContentBrowser.CoreWebView2.NavigateToString(shell);
            }
            catch (System.Exception ex)
            {
                ContentBrowser.Visibility = Visibility.Collapsed;
                // The exception message is shown to the user in place of the rendered body.
                ContentFallbackText.Text = "(Could not render formatted content: " + ex.Message + ")";
                ContentFallbackText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Blocks until the dialog closes.
        /// </summary>
        public static void Show(EmailCampaign campaign, List<EmailCampaignRecipient> recipients, List<EmailOpenEvent> openEvents)
        {
            var window = new CampaignDetailWindow(campaign, recipients, openEvents);
            window.ShowDialog();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }
    }

    /// <summary>One row of the recipient grid — exposes the latest open event's UA-derived
    /// client name and the raw UA string used to compute it.</summary>
    public sealed class CampaignRecipientOpens
    {
        /// <summary>
        /// Expects opens newest first, as the window's lookup builds them, so opens[0] is the
        /// latest open. An empty list leaves both LastOpenUserAgent and LastOpenedWith as "".
        /// </summary>
        public CampaignRecipientOpens(EmailCampaignRecipient recipient, IReadOnlyList<EmailOpenEvent> opens)
        {
            Recipient = recipient;
            Opens = opens;
            LastOpenUserAgent = opens.Count > 0 ? opens[0].UserAgent : "";
            LastOpenedWith = opens.Count > 0 ? EmailClientNames.Describe(opens[0].UserAgent) : "";
        }

        public EmailCampaignRecipient Recipient { get; }
        public IReadOnlyList<EmailOpenEvent> Opens { get; }
        public string LastOpenedWith { get; }
        public string LastOpenUserAgent { get; }
    }
}
