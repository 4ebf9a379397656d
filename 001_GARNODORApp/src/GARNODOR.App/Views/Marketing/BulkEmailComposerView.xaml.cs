using System;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GARNODOR.App.Helpers;
using GARNODOR.App.Services;
using GARNODOR.App.Views.Dialogs;
using GARNODOR.App.ViewModels.Marketing;
using GARNODOR.Core.Marketing;
using Microsoft.Web.WebView2.Wpf;

namespace GARNODOR.App.Views.Marketing
{
    public partial class BulkEmailComposerView : UserControl
    {
        /// <summary>
        /// Stays false until EnsureCoreWebView2Async completes, so earlier DataContext changes skip
        /// navigation. The Loaded handler then refreshes once to catch up.
        /// </summary>
        private bool webViewReady;

        // A WPF TextBox resets SelectionStart/SelectionLength once it loses keyboard
        // focus, and clicking an insert button moves focus away. These two fields keep
        // the last real caret position, recorded by the LostKeyboardFocus handler and
        // cleared by the TextChanged handler when the text changes from outside the box.
        private int? savedBodyCaret;
        private int savedBodySelectionLength;

        public BulkEmailComposerView()
        {
            InitializeComponent();
            Loaded += BulkEmailComposerView_Loaded;
            DataContextChanged += BulkEmailComposerView_DataContextChanged;
        }

        // WebView2 must be initialized before CoreWebView2 is usable
        private async void BulkEmailComposerView_Loaded(object? sender, RoutedEventArgs e)
        {
            try
            {
                await BodyPreviewBrowser.EnsureCoreWebView2Async();
                // An Attach failure is swallowed on its own, so webViewReady is still set and the
                // preview still renders.
                try { LocalPicturePreview.Attach(BodyPreviewBrowser.CoreWebView2); } catch { }
                webViewReady = true;
                RefreshBodyPreview();
            }
            catch
            {
                // WebView2 not installed/unavailable — leave the preview blank rather than crash
                // the whole composer
            }
        }

        private void BulkEmailComposerView_DataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhooking the old view model stops a replaced view model from driving refreshes on
            // this view.
            if (e.OldValue is INotifyPropertyChanged oldVm)
                oldVm.PropertyChanged -= ViewModel_PropertyChanged;

            if (e.NewValue is INotifyPropertyChanged newVm)
                newVm.PropertyChanged += ViewModel_PropertyChanged;

            RefreshBodyPreview();
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A null PropertyName means every property changed, so the preview is rebuilt too.
            if (e.PropertyName == nameof(BulkEmailComposerViewModel.RenderedBodyPreview) || e.PropertyName == null)
                RefreshBodyPreview();
        }

        private void RefreshBodyPreview()
        {
            if (!webViewReady || BodyPreviewBrowser.CoreWebView2 == null) return;
            if (DataContext is not BulkEmailComposerViewModel viewModel) return;

            // RenderedBodyPreview already has merge fields substituted. WebView2 renders
            // the HTML for real. The inline script scales the preview down to fit the
            // preview pane width instead of clipping wide content.
            var document = "<!DOCTYPE html><html><head><meta charset='utf-8'><style>body{font-family:'Segoe UI',Arial,sans-serif;font-size:12px;color:#111827;margin:0;padding:0;line-height:1.5;}p{margin:0 0 8px 0;}</style></head><body>"
                + viewModel.RenderedBodyPreview
                + "<script>(function(){function fit(){var b=document.body;if(!b)return;b.style.zoom=1;var w=document.documentElement.scrollWidth,v=window.innerWidth;b.style.zoom=(v>0&&w>v)?(v/w):1;}window.addEventListener('load',fit);window.addEventListener('resize',fit);fit();})();</script>"
                + "</body></html>";
            // The script resets zoom to 1 before measuring so scrollWidth is the unscaled width.
            // For example, content 800px wide in a 400px window gets zoom 0.5, and content
            // narrower than the window stays at 1. NavigateToString replaces the whole document on
            // every refresh.
            BodyPreviewBrowser.CoreWebView2.NavigateToString(document);
        }

        // When the preview scrolls partly out of view, hide the browser
        private void PreviewScroll_ScrollChanged(object? sender, ScrollChangedEventArgs e)
        {
            UpdatePreviewBrowserVisibility();
        }

        // The preview browser is hidden whenever it does not fit fully inside EITHER
        // scroll viewer it lives in — the preview pane or the compose tab. WebView2 is a
        // native child HWND, so a ScrollViewer can never clip it on its own — this has to
        // be checked manually against BOTH viewports.
        private void UpdatePreviewBrowserVisibility()
        {
            // This runs before layout has sized the browser. Visibility is left unchanged until
            // there is a real size to test.
            if (!BodyPreviewBrowser.IsLoaded || BodyPreviewBrowser.ActualHeight <= 0 || BodyPreviewBrowser.ActualWidth <= 0)
                return;

            try
            {
                var visible = true;
                var fullHeight = new Rect(0, 0, BodyPreviewBrowser.ActualWidth, BodyPreviewBrowser.ActualHeight);

                foreach (var viewport in new[] { PreviewScroll, ComposeTabScroll })
                {
                    // A viewport that is not loaded yet is skipped and does not hide the browser.
                    if (!viewport.IsLoaded) continue;

                    var inViewport = BodyPreviewBrowser.TransformToAncestor(viewport).TransformBounds(fullHeight);
                    // The 0.5 tolerance absorbs sub-pixel rounding, so a browser that fits exactly
                    // is not hidden. For example, a Top of -0.3 still counts as inside.
                    if (inViewport.Top < -0.5 || inViewport.Bottom > viewport.ViewportHeight + 0.5
                        || inViewport.Left < -0.5 || inViewport.Right > viewport.ViewportWidth + 0.5)
                    {
                        visible = false;
                        break;
                    }
                }

                // Hidden keeps the browser's layout size. With Collapsed, ActualHeight would drop
                // to zero, and the guard at the top of this method would stop it from ever being
                // shown again.
                var target = visible ? Visibility.Visible : Visibility.Hidden;
                if (BodyPreviewBrowser.Visibility != target)
                    BodyPreviewBrowser.Visibility = target;
            }
            catch (System.InvalidOperationException)
            {
                // Visuals not connected to a presentation source (mid-teardown) — skip this check
            }
        }

        private void ExpandBodyPreview_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not BulkEmailComposerViewModel viewModel) return;

            var subtitle = viewModel.PreviewRecipient != null ? $"Previewing for: {viewModel.PreviewRecipient.BusinessName}" : null;
            TextDetailWindow.Show("Body Preview", viewModel.RenderedBodyPreview, subtitle, isHtml: true, htmlHeading: viewModel.RenderedSubjectPreview);
        }

        private void ExpandBodyEditor_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not BulkEmailComposerViewModel viewModel) return;

            var window = new HtmlBodyEditorWindow(viewModel.BodyHtml) { Owner = Window.GetWindow(this) };
            // BodyHtml changes only when the editor returned true. Cancel or Esc leaves the body
            // untouched.
            if (window.ShowDialog() == true)
                viewModel.BodyHtml = window.ResultText;
        }

        private void BodyHtmlTextBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // This fires when focus leaves the box (e.g. clicking an insert button)
            // — record where the caret actually was.
            savedBodyCaret = BodyHtmlTextBox.SelectionStart;
            savedBodySelectionLength = BodyHtmlTextBox.SelectionLength;
        }

        private void BodyHtmlTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Text changed while the box is not focused (e.g. set from the view model),
            // so the saved caret no longer refers to the current text.
            if (!BodyHtmlTextBox.IsKeyboardFocusWithin)
                savedBodyCaret = null;
        }

        private void InsertMergeField_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not string mergeField || string.IsNullOrEmpty(mergeField)) return;
            InsertAtBodyCaret(mergeField);
        }

        private async void AddAttachment_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not BulkEmailComposerViewModel viewModel) return;

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Add Attachment",
                Multiselect = true,
                CheckFileExists = true
            };

            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

            await viewModel.AddAttachmentsAsync(dialog.FileNames);
        }

        private void InsertLink_Click(object sender, RoutedEventArgs e)
        {
            var (pos, selLen) = ResolveBodyInsertPosition();
            var currentBody = BodyHtmlTextBox.Text ?? "";
            // ResolveBodyInsertPosition keeps pos + selLen within the text, so Substring does not
            // throw.
            var selectedText = currentBody.Substring(pos, selLen);
            var window = new InsertLinkWindow(selectedText) { Owner = Window.GetWindow(this) };
            if (window.ShowDialog() != true) return;

            // Focus moving to the dialog may have overwritten the saved caret, so
            // restore the position resolved before the dialog opened.
            savedBodyCaret = pos;
            savedBodySelectionLength = selLen;
            InsertAtBodyCaret(window.ResultHtml);
        }

        // Shared resolution logic for every "insert something at the caret" path.
        // Order is: live focused caret > the saved position recorded by
        // LostKeyboardFocus > end-of-text.
        private (int Pos, int SelLen) ResolveBodyInsertPosition()
        {
            var currentBody = BodyHtmlTextBox.Text ?? "";
            if (BodyHtmlTextBox.IsKeyboardFocusWithin)
            {
                return (BodyHtmlTextBox.SelectionStart, BodyHtmlTextBox.SelectionLength);
            }

            // A saved caret past the end of shortened text falls back to end-of-text. The
            // selection length is clamped to what remains. For example, saved 10 with length 5 on
            // a 12-char text gives length 2.
            if (savedBodyCaret is int saved && saved <= currentBody.Length)
            {
                return (saved, Math.Min(savedBodySelectionLength, currentBody.Length - saved));
            }

            return (currentBody.Length, 0);
        }

        private void InsertAtBodyCaret(string insert)
        {
            var (pos, selLen) = ResolveBodyInsertPosition();

            // Focus comes before the edit so the TextChanged raised by SelectedText sees the box
            // focused and does not clear the saved caret. The position was already resolved, so
            // moving focus cannot change it.
            BodyHtmlTextBox.Focus();
            BodyHtmlTextBox.Select(pos, selLen);
            BodyHtmlTextBox.SelectedText = insert;
            // Places the caret after the inserted text. For example, pos 4 plus "{Name}" (6 chars)
            // gives caret 10.
            BodyHtmlTextBox.Select(pos + insert.Length, 0);
        }

        private void RecipientGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicks on headers or empty grid space do not open the currently selected row.
            if (VisualTreeHelpers.FindAncestorOrSelf<DataGridRow>(e.OriginalSource as DependencyObject) == null) return;
            if (sender is DataGrid grid && grid.SelectedItem is CampaignRecipientRow row)
                ShowRecipientDetail(row);
        }

        private void RecipientGrid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter && e.Key != Key.F2) return;
            if (sender is DataGrid grid && grid.SelectedItem is CampaignRecipientRow row)
            {
                ShowRecipientDetail(row);
                // Marking the key handled stops the grid's own Enter handling from also running.
                e.Handled = true;
            }
        }

        private void ShowRecipientDetail(CampaignRecipientRow row)
        {
            var recipient = row.Recipient;
            if (DataContext is not BulkEmailComposerViewModel viewModel) return;

            // Use the already-loaded history row so the subject/body stay WITH the send record.
            var campaign = viewModel.CampaignHistory.FirstOrDefault(c => c.Id == recipient.CampaignId);
            // A recipient whose campaign is not in the loaded history shows nothing.
            if (campaign == null) return;

            // An em dash stands in when the message was never sent or opened.
            var sent = recipient.SentAtUtc.HasValue ? AppTimeZoneContext.FormatUtc(recipient.SentAtUtc.Value, "MMM d, yyyy h:mm tt") : "—";
            var lastOpened = recipient.LastOpenedAtUtc.HasValue ? AppTimeZoneContext.FormatUtc(recipient.LastOpenedAtUtc.Value, "MMM d, yyyy h:mm tt") : "—";
            var meta =
                $"To: {recipient.BusinessName} <{recipient.Email}>  •  Status: {recipient.Status}\n" +
                $"Sent: {sent}  •  Opens: {recipient.OpenCount}  •  Last Opened: {lastOpened}" +
                (string.IsNullOrWhiteSpace(row.LastOpenedWith) ? "" : $"  •  Opened With: {row.LastOpenedWith}") +
                (string.IsNullOrWhiteSpace(recipient.ErrorMessage) ? "" : $"\nError: {recipient.ErrorMessage}");

            TextDetailWindow.Show($"Campaign: {campaign.Name}", campaign.BodyHtml, meta, isHtml: true, htmlHeading: campaign.Subject);
        }

        private void SuppressionGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicks outside a row are ignored, as in the recipient grid.
            if (VisualTreeHelpers.FindAncestorOrSelf<DataGridRow>(e.OriginalSource as DependencyObject) == null) return;
            if (sender is DataGrid grid && grid.SelectedItem is EmailSuppression suppression)
                ShowSuppressionDetail(suppression);
        }

        private void SuppressionGrid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter && e.Key != Key.F2) return;
            if (sender is DataGrid grid && grid.SelectedItem is EmailSuppression suppression)
            {
                ShowSuppressionDetail(suppression);
                e.Handled = true;
            }
        }

        private void ShowSuppressionDetail(EmailSuppression suppression)
        {
            var reasonText = string.IsNullOrWhiteSpace(suppression.Reason) ? "(no reason given)" : suppression.Reason;
            ModernDialogWindow.ShowInfo(
                suppression.Email,
                $"{reasonText}\n\nAdded {AppTimeZoneContext.FormatUtc(suppression.CreatedAt, "MMM d, yyyy h:mm tt")}");
        }
    }
}
