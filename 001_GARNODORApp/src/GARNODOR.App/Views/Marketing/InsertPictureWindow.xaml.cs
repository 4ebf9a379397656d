using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Input;
using GARNODOR.App.Helpers;
using GARNODOR.Services.Marketing.Email;

namespace GARNODOR.App.Views.Marketing;

/// <summary>
/// Asks for a picture (a web address, or a file from this computer that is copied into the email pictures
/// folder and sent inside the email) and builds the &lt;img&gt; tag that the formatting toolbar inserts.
/// </summary>
public partial class InsertPictureWindow : Window
{
    private const long MaxPictureBytes = 2L * 1024 * 1024;
    private static readonly string[] PictureExtensions = [".png", ".jpg", ".jpeg", ".gif"];

    /// <summary>The picture's HTML with the caret after it, set when the user clicks Insert.</summary>
    public HtmlEdit Result { get; private set; }

    public InsertPictureWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => AddressTextBox.Focus();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Insert Picture",
            Filter = "Pictures (*.png;*.jpg;*.jpeg;*.gif)|*.png;*.jpg;*.jpeg;*.gif",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;

        var source = dialog.FileName;
        if (!PictureExtensions.Contains(Path.GetExtension(source).ToLowerInvariant()))
        {
            StatusText.Text = "Choose a PNG, JPG or GIF picture.";
            return;
        }

        if (new FileInfo(source).Length > MaxPictureBytes)
        {
            StatusText.Text = $"{Path.GetFileName(source)} is larger than 2 MB; choose a smaller picture.";
            return;
        }

        // A copy in the email pictures folder keeps the picture available (and backed up) after the
        // original is moved or deleted.
        Directory.CreateDirectory(EmailCampaignFileStore.PicturesDirectory);
        var copy = Path.Combine(EmailCampaignFileStore.PicturesDirectory, $"{Guid.NewGuid():N}{Path.GetExtension(source)}");
        File.Copy(source, copy);
        AddressTextBox.Text = new Uri(copy).AbsoluteUri;
        StatusText.Text = "";
    }

    private void Insert_Click(object sender, RoutedEventArgs e)
    {
        var address = AddressTextBox.Text.Trim();
        if (address.Length == 0)
        {
            StatusText.Text = "Enter the picture's address or Browse for a picture first.";
            AddressTextBox.Focus();
            return;
        }

        var html = $"<img src=\"{address.Replace("\"", "&quot;")}\" alt=\"{WebUtility.HtmlEncode(AltTextBox.Text.Trim())}\" style=\"max-width:100%;\" />";
        Result = new HtmlEdit(html, html.Length, 0);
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
