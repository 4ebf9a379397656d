/*
 * A modal editor for an email body. The constructor loads the given text and the merge-field
 * tokens, and the buttons splice a token or link HTML in at the caret. Save copies the text into
 * ResultText and closes with a true result, while Cancel or Esc closes with false. Callers read
 * ResultText after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GARNODOR.Core.Marketing;

namespace GARNODOR.App.Views.Marketing
{
    public partial class HtmlBodyEditorWindow : Window
    {
        // Captured on Save so the caller can read it after ShowDialog() returns.
        public string ResultText { get; private set; } = "";

        public HtmlBodyEditorWindow(string initialText)
        {
            InitializeComponent();
            MergeFieldsPanel.ItemsSource = MergeFields.Tokens;
            BodyTextBox.Text = initialText ?? "";
            // ResultText starts as the initial text, so it holds the unedited body unless Save
            // runs.
            ResultText = BodyTextBox.Text;

            Loaded += (_, _) =>
            {
                BodyTextBox.Focus();
                // Moves the caret to the end of the text; a 40-character body puts it at index 40.
                BodyTextBox.CaretIndex = BodyTextBox.Text.Length;
            };
        }

        private void InsertMergeField_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not string token || string.IsNullOrEmpty(token)) return;

            var pos = BodyTextBox.SelectionStart;
            var selLen = BodyTextBox.SelectionLength;
            // Rebuilds Text with the selection replaced by the token; with pos 5, selLen 3 and a
            // 10-character token, the caret ends at 15.
            BodyTextBox.Text = BodyTextBox.Text.Remove(pos, selLen).Insert(pos, token);
            BodyTextBox.CaretIndex = pos + token.Length;
            BodyTextBox.Focus();
        }

        private void InsertLink_Click(object sender, RoutedEventArgs e)
        {
            // The selection is read before the link dialog opens and takes focus, and its text
            // seeds that dialog.
            var pos = BodyTextBox.SelectionStart;
            var selLen = BodyTextBox.SelectionLength;
            var selectedText = BodyTextBox.Text.Substring(pos, selLen);
            var window = new InsertLinkWindow(selectedText) { Owner = this };
            if (window.ShowDialog() != true)
            {
                BodyTextBox.Focus();
                return;
            }

            BodyTextBox.Focus();
            // Reselects the saved range so the link HTML replaces exactly the text that was
            // selected.
            BodyTextBox.Select(pos, selLen);
            BodyTextBox.SelectedText = window.ResultHtml;
            BodyTextBox.Select(pos + window.ResultHtml.Length, 0);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ResultText = BodyTextBox.Text;
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        // Esc cancels the dialog.
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            // Marked handled so Esc goes no further than closing this dialog.
            e.Handled = true;
            DialogResult = false;
        }
    }
}
