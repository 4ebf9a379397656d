using System.Diagnostics;



namespace GARNODOR.App.Helpers;



/// <summary>

/// Opens a business's website in the operating system's default browser.

/// </summary>

public static class ExternalLinkLauncher

{

    /// <summary>

    /// Opens <paramref name="websiteUrl"/>, tolerating a missing scheme — businesses store a

    /// bare hostname (e.g. "example.com") and are rarely entered with "https://". Only http /

    /// https URLs are ever opened; anything else (javascript:, mailto:, a bare path) is refused.

    /// Returns true when the browser launched; otherwise <paramref name="errorMessage"/> says why.

    /// </summary>

    public static bool TryOpenWebsite(string? websiteUrl, out string errorMessage)

    {

        // Null and whitespace-only input both end up as the "No website on file." case.
        var raw = (websiteUrl ?? "").Trim();



        if (string.IsNullOrWhiteSpace(raw))

        {

            errorMessage = "No website on file.";

            return false;

        }



        var candidate = raw.Contains("://", StringComparison.Ordinal) ? raw : "https://" + raw;



        // Only http and https get past this check. Any other scheme is refused.
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri) ||

            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))

        {

            errorMessage = "'" + raw + "' is not a valid website address.";

            return false;

        }



        try

        {

            // UseShellExecute lets the OS pass the URL to its default browser instead of running
            // it as a program.
            Process.Start(new ProcessStartInfo(candidate) { UseShellExecute = true });

            errorMessage = "";

            return true;

        }

        catch (Exception ex)

        {

            errorMessage = "Could not open the website: " + ex.Message;

            return false;

        }

    }

}
