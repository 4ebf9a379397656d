using System.IO;
using Microsoft.Web.WebView2.Core;

namespace GARNODOR.App.Helpers;

/// <summary>
/// Lets a WebView2 preview show the pictures an e-mail body places from this computer. Bodies refer to
/// them with file: URIs, which a page loaded with NavigateToString may not fetch itself, so the preview
/// answers those image requests from the files.
/// </summary>
public static class LocalPicturePreview
{
    public static void Attach(CoreWebView2 webView)
    {
        webView.AddWebResourceRequestedFilter(
            "file:*",
            CoreWebView2WebResourceContext.Image,
            CoreWebView2WebResourceRequestSourceKinds.All);
        webView.WebResourceRequested += (_, e) =>
        {
            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out Uri? uri) || !uri.IsFile || !File.Exists(uri.LocalPath))
            {
                return;
            }

            try
            {
                var stream = new MemoryStream(File.ReadAllBytes(uri.LocalPath));
                e.Response = webView.Environment.CreateWebResourceResponse(
                    stream, 200, "OK", "Content-Type: " + ContentType(uri.LocalPath));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The picture went away, is locked or may not be read; the preview shows it as missing.
            }
        };
    }

    private static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        ".webp" => "image/webp",
        ".svg" => "image/svg+xml",
        _ => "image/jpeg"
    };
}
