/*
 * Composes and sends one email to a single business, built as a one-recipient campaign through the
 * bulk email service. The constructor fills the recipient line and a starter body and starts
 * loading templates in the background. The handlers in between edit the subject, body and the
 * shared attachments list. Send_Click validates everything locally, then prepares the recipient,
 * creates the campaign, saves its attachments, sends it and reads back the recipient status. The
 * isSending flag ties Send, Cancel and Escape together so the window cannot be resent or closed
 * mid-send.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.Extensions.DependencyInjection;
using GARNODOR.App.Helpers;
using GARNODOR.App.ViewModels.Marketing;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;
using GARNODOR.Services.Identity;
using GARNODOR.Services.Marketing.Email;
using GARNODOR.Services.Settings;
using AppDialogs = GARNODOR.App.Views.Dialogs;
using AppMarketing = GARNODOR.App.Views.Marketing;

namespace GARNODOR.App.Views.Businesses;

public partial class SendEmailWindow : Window
{
    private readonly Business business;
    /// <summary>
    /// Bound to AttachmentsList. The sum of its sizes feeds both the limit check in
    /// AddAttachment_Click and the summary text.
    /// </summary>
    private readonly ObservableCollection<EmailAttachmentItem> attachments = new();
    /// <summary>
    /// Set only once every local check in Send_Click has passed, and cleared in its finally block.
    /// Cancel_Click and Window_PreviewKeyDown refuse to close the window while it is true.
    /// </summary>
    private bool isSending;

    public SendEmailWindow(Business business)
    {
        InitializeComponent();
        this.business = business;
        // The placeholder is for display only. Send_Click checks business.Email again and refuses
        // to send when it is blank.
        string address = string.IsNullOrWhiteSpace(business.Email) ? "(no email on file)" : business.Email;
        RecipientText.Text = $"To: {business.BusinessName} <{address}>";
        // The {{BusinessName}} token is left literal in the body; nothing in this window
        // substitutes it.
        BodyBox.Text = "<p>Hi {{BusinessName}} team,</p><p></p><p></p>";
        AttachmentsList.ItemsSource = attachments;
        MergeFieldsPanel.ItemsSource = MergeFields.Tokens;
        Loaded += (_, _) => SubjectBox.Focus();
        // The task is discarded, but LoadTemplatesAsync swallows its own failures, so a failed
        // load just leaves TemplateCombo empty.
        _ = LoadTemplatesAsync();
    }

    private async Task LoadTemplatesAsync()
    {
        try
        {
            IEmailTemplateService templateService = App.Host.Services.GetRequiredService<IEmailTemplateService>();
            List<EmailTemplate> templates = await templateService.GetAllAsync();
            TemplateCombo.ItemsSource = templates;
        }
        catch
        {
            // Templates are optional; ignore.
        }
    }

    private void TemplateCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // This also returns when the selection is cleared, so the current subject and body stay as
        // they are.
        if (TemplateCombo.SelectedItem is not EmailTemplate template)
            return;

        // The template overwrites whatever subject and body the user has typed, without asking.
        SubjectBox.Text = template.Subject;
        BodyBox.Text = template.BodyHtml;
    }

    private void InsertMergeField_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string token })
            return;

        int caret = BodyBox.CaretIndex;
        // Replacing Text moves the caret, so it is set again to just past the token. For example,
        // caret 10 with a 16-character token gives 26.
        BodyBox.Text = BodyBox.Text.Insert(caret, token);
        BodyBox.CaretIndex = caret + token.Length;
        BodyBox.Focus();
    }

    private void InsertLink_Click(object sender, RoutedEventArgs e)
    {
        int selectionStart = BodyBox.SelectionStart;
        int selectionLength = BodyBox.SelectionLength;
        // With no selection this is an empty string, and the link dialog starts with no text.
        string selectedText = BodyBox.Text.Substring(selectionStart, selectionLength);

        var dialog = new AppMarketing.InsertLinkWindow(selectedText)
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
        {
            BodyBox.Focus();
            return;
        }

        BodyBox.Focus();
        // The original range is selected again before the dialog's HTML replaces it. The caret
        // then goes after the insert: start 5 with 30 characters of HTML gives 35.
        BodyBox.Select(selectionStart, selectionLength);
        BodyBox.SelectedText = dialog.ResultHtml;
        BodyBox.Select(selectionStart + dialog.ResultHtml.Length, 0);
    }

    private void AddAttachment_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Add Attachment",
            Multiselect = true,
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) != true)
            return;

        var rejections = new List<string>();
        foreach (string path in dialog.FileNames)
        {
            // A path already in the list is skipped silently, compared without case, and is not
            // reported as a rejection.
            if (attachments.Any(a => string.Equals(a.FullPath, path, StringComparison.OrdinalIgnoreCase)))
                continue;

            // The running total and count are read fresh on each pass, so files accepted earlier
            // in this same loop count toward the limits. It returns an error text or null, and the
            // file size.
            string? error = EmailCampaignFileStore.CheckAttachment(path, attachments.Sum(a => a.SizeBytes), attachments.Count, out long size);
            if (error is not null)
            {
                rejections.Add(error);
                continue;
            }

            attachments.Add(new EmailAttachmentItem(path, size));
        }
        // The summary is refreshed even if every file was skipped or rejected.
        RefreshAttachmentsSummary();

        if (rejections.Count > 0)
        {
            // All rejections are shown together in one warning, separated by blank lines.
            AppDialogs.ModernDialogWindow.ShowWarning("Attachments", string.Join("\n\n", rejections));
        }
    }

    private void RemoveAttachment_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: EmailAttachmentItem item })
            return;

        attachments.Remove(item);
        RefreshAttachmentsSummary();
    }

    private void RefreshAttachmentsSummary()
    {
        if (attachments.Count == 0)
        {
            AttachmentsSummaryText.Text = "No attachments.";
            return;
        }

        // For example, three attachments give "3 files, <total> of <maximum>."
        string count = attachments.Count == 1 ? "1 file" : $"{attachments.Count} files";
        AttachmentsSummaryText.Text = $"{count}, {EmailCampaignFileStore.FormatSize(attachments.Sum(a => a.SizeBytes))} of {EmailCampaignFileStore.FormatSize(EmailCampaignFileStore.MaxTotalAttachmentBytes)}.";
    }

    /// <summary>
    /// The local checks run first and each one returns before anything is sent. Everything after
    /// them sits in a try/catch, so a failure in this async void handler becomes an error dialog.
    /// </summary>
    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (isSending)
            return;

        if (string.IsNullOrWhiteSpace(business.Email))
        {
            AppDialogs.ModernDialogWindow.ShowWarning("Send Email", "This business has no email address on file.");
            return;
        }
        if (string.IsNullOrWhiteSpace(SubjectBox.Text))
        {
            AppDialogs.ModernDialogWindow.ShowWarning("Send Email", "Enter a subject line first.");
            SubjectBox.Focus();
            return;
        }
        if (string.IsNullOrWhiteSpace(BodyBox.Text))
        {
            AppDialogs.ModernDialogWindow.ShowWarning("Send Email", "Enter a message body first.");
            BodyBox.Focus();
            return;
        }

        // Files can be moved or deleted after they were added, so each path is checked again at
        // send time.
        List<string> missing = attachments.Where(a => !File.Exists(a.FullPath)).Select(a => a.FileName).ToList();
        if (missing.Count > 0)
        {
           AppDialogs.ModernDialogWindow.ShowWarning("Send Email",
                "These attachments can no longer be found where they were:\n\n"
                + string.Join("\n", missing)
                + "\n\nRemove them from the list, or add them again, then send.");
            return;
        }

        if (EmailCampaignFileStore.FindMissingLocalPictures(BodyBox.Text).Count > 0)
        {
            AppDialogs.ModernDialogWindow.ShowWarning("Send Email",
                "A picture in the body is no longer on this computer, so the recipient would see an empty box instead.\n\nRemove the picture from the body, or add it again with Picture > Browse, then send.");
            return;
        }

        // This is set only after validation, so the early returns above need no cleanup.
        isSending = true;
        SendButton.IsEnabled = false;

        try
        {
            var bulkEmailService = App.Host.Services.GetRequiredService<IBulkEmailService>();
            var currentUser = App.Host.Services.GetRequiredService<ICurrentUserService>();

            StatusText.Text = "Checking suppression list...";
            // Only the one business is passed in. An empty Sendable list ends the send, and
            // SuppressedCount decides which reason is shown.
            var prepared = await bulkEmailService.PrepareRecipientsAsync(new[] { business });

            if (prepared.Sendable.Count == 0)
            {
                StatusText.Text = "";
                string reason = prepared.SuppressedCount > 0 ? "this address is on the suppression/unsubscribe list." : "this business doesn't have a usable email address.";
                AppDialogs.ModernDialogWindow.ShowWarning("Send Email", "Could not send: " + reason);
                return;
            }

            StatusText.Text = "Sending...";
            var campaignName = $"Individual email: {business.BusinessName}";
            // The template id is recorded only when a template is still selected; otherwise it is
            // null.
            var templateId = (TemplateCombo.SelectedItem as EmailTemplate)?.Id;

            // The default layout is applied first, and the optional compliance footer is appended
            // to the already wrapped body.
            var body = HtmlFormatting.WithDefaultLayout(BodyBox.Text);
            if (ComplianceFooterCheck.IsChecked == true)
            {
                var smtpService = App.Host.Services.GetRequiredService<ISmtpSettingsService>();
                var appSettings = await smtpService.LoadAsync(CancellationToken.None);
                body = ComplianceFooter.Append(body, appSettings);
            }

            var campaign = await bulkEmailService.CreateCampaignAsync(
                campaignName,
                SubjectBox.Text.Trim(),
                body,
                templateId,
                prepared);

            // Attachments are stored after the campaign exists because they are saved under its
            // id, and before sending.
            EmailCampaignFileStore.SaveAttachments(campaign.Id, attachments.Select(a => a.FullPath));

            await bulkEmailService.SendCampaignAsync(campaign.Id, null, currentUser.Username);

            var recipients = await bulkEmailService.GetRecipientsAsync(campaign.Id);
            // Success is judged by a recipient with status "Sent", not by the absence of an
            // exception. Otherwise the first recipient's ErrorMessage is shown, or "Unknown
            // error." if there is none.
            bool sent = recipients.Any(r => r.Status == "Sent");
            if (!sent)
            {
                string error = recipients.FirstOrDefault()?.ErrorMessage ?? "Unknown error.";
                AppDialogs.ModernDialogWindow.ShowError("Send Email Failed", error);
                return;
            }

            StatusText.Text = "";
            AppDialogs.ModernDialogWindow.ShowInfo("Email Sent", $"Your email to {business.BusinessName} was sent successfully.");
            // Setting DialogResult closes the window and reports success to the caller.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = "";
            AppDialogs.ModernDialogWindow.ShowError("Send Email Failed", ex.Message);
        }
        finally
        {
            // This also runs after the early return for no sendable recipients, so the Send button
            // is always enabled again.
            isSending = false;
            SendButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // While a send is in progress, Cancel does nothing and the window stays open.
        if (!isSending)
            DialogResult = false;
    }

    private void DragHandle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove is called only while the left button is still held down.
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Escape)
            return;
        // Escape is always marked handled, but it closes the window only when no send is in
        // progress.
        e.Handled = true;
        if (!isSending)
            DialogResult = false;
    }
}
