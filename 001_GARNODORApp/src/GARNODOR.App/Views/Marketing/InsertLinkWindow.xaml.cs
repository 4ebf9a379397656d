using System.Net;
using System.Windows;
using System.Windows.Input;

namespace GARNODOR.App.Views.Marketing;

/// <summary>
/// Asks for a link address and the text to show, and builds the &lt;a&gt; tag that the HTML editors insert
/// in place of the selected text.
/// </summary>
public partial class InsertLinkWindow : Window
{
    /// <summary>The link's HTML, set when the user clicks Insert.</summary>
    public string ResultHtml { get; private set; } = "";

    public InsertLinkWindow(string selectedText)
    {
        InitializeComponent();
        DisplayTextBox.Text = selectedText ?? "";
        Loaded += (_, _) => AddressTextBox.Focus();
    }

    private void Insert_Click(object sender, RoutedEventArgs e)
    {
        var address = AddressTextBox.Text.Trim();
        if (address.Length == 0)
        {
            StatusText.Text = "Enter the link address first.";
            AddressTextBox.Focus();
            return;
        }

        var text = DisplayTextBox.Text.Length > 0 ? DisplayTextBox.Text : WebUtility.HtmlEncode(address);
        ResultHtml = $"<a href=\"{address.Replace("\"", "&quot;")}\">{text}</a>";
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        DialogResult = false;
    }
}
