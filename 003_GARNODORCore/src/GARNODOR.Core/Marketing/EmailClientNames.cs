namespace GARNODOR.Core.Marketing;

/// <summary>
/// Turns a recipient's browser user-agent string (captured on an open) into a friendly client
/// name. The raw string cannot say which MAIL program drew the pixel, yet it can name the
/// reader's proxy: Gmail, Yahoo, and Apple's Mail Privacy Protection all fetch images through
/// their own engine, and we recognize those as exactly what they are.
/// </summary>
public static class EmailClientNames
{
    public const string Unknown = "Unknown";

    /// <summary>A browser we could not place among the named mail clients or webmails.</summary>
    public const string NotIdentified = "Not identified";

    /// <summary>The "Mozilla/5.0" that Apple's proxy (and some exotic mail apps) sends bare.</summary>
    public const string ApplePrivacyProxy = "Apple Mail (Apple's privacy proxy)";

    public static string Describe(string? userAgent)
    {
        var ua = (userAgent ?? "").Trim();
        if (ua.Length == 0)
        {
            return Unknown;
        }

        // The two big webmail proxies name themselves; these identify the proxy, not the
        // reader's mail program.
        if (Has(ua, "GoogleImageProxy") || Has(ua, "via ggpht.com"))
        {
            return "Gmail (Google's image proxy)";
        }

        if (Has(ua, "YahooMailProxy"))
        {
            return "Yahoo Mail (Yahoo's image proxy)";
        }

        // Apple's proxy sends a bare "Mozilla/5.0" with no engine or version at all, so this
        // must be tested before the token checks below fall through to NotIdentified.
        if (string.Equals(ua, "Mozilla/5.0", StringComparison.OrdinalIgnoreCase))
        {
            return ApplePrivacyProxy;
        }

        // Platform is worked out once and appended as " on X", so a Windows Edge open reads "Edge
        // on Windows".
        var platform = Platform(ua);
        var suffix = platform.Length > 0 ? " on " + platform : "";

        // Mail programs are tested before the browser tokens so their names win.
        if (Has(ua, "Microsoft Outlook") ||
            Has(ua, "MSOffice") ||
            Has(ua, "ms-office") ||
            Has(ua, "Outlook-iOS") ||
            Has(ua, "Outlook-Android"))
        {
            return "Outlook" + suffix;
        }

        if (Has(ua, "Thunderbird"))
        {
            return "Thunderbird" + suffix;
        }

        // The Apple Mail program (Mac or iPhone) reports AppleWebKit carrying neither a
        // Safari nor a Version/ token, unlike the full Safari browser.
        if ((platform == "Mac" || platform == "iPhone" || platform == "iPad") &&
            Has(ua, "AppleWebKit") && !Has(ua, "Safari") && !Has(ua, "Version/"))
        {
            return "Apple Mail" + suffix;
        }

        // Order matters: Edge and Opera agents also carry Chrome/ and Safari/, and Chrome agents
        // carry Safari/, so the most specific token is tested first.
        string? browser =
            (Has(ua, "Edg/") || Has(ua, "Edge/")) ? "Edge" :
            (Has(ua, "OPR/") || Has(ua, "Opera")) ? "Opera" :
            Has(ua, "Firefox/") ? "Firefox" :
            (Has(ua, "Chrome/") || Has(ua, "CriOS/")) ? "Chrome" :
            Has(ua, "Safari/") ? "Safari" :
            null;

        // A platform without a known browser still shows, as "Not identified (Linux)"; with
        // neither, plain NotIdentified.
        return browser is not null ? browser + suffix :
               platform.Length == 0 ? NotIdentified :
               "Not identified (" + platform + ")";
    }

    // Every operating system collapses to its family name; versions would only be noise in
    // the displayed name.
    private static string Platform(string ua)
    {
        // iPhone and iPad agents also mention Mac OS X, and Android agents mention Linux, so those
        // are tested before the Mac and Linux checks.
        if (Has(ua, "iPhone"))
        {
            return "iPhone";
        }

        if (Has(ua, "iPad"))
        {
            return "iPad";
        }

        if (Has(ua, "Android"))
        {
            return "Android";
        }

        if (Has(ua, "Windows"))
        {
            return "Windows";
        }

        // "Macintosh" is the platform token a macOS browser reports; "Mac OS X" catches the rest.
        if (Has(ua, "Macintosh") || Has(ua, "Mac OS X"))
        {
            return "Mac";
        }

        if (Has(ua, "Linux"))
        {
            return "Linux";
        }

        return "";
    }

    /// <summary>
    /// Case-insensitive everywhere, so "outlook-ios" matches as well.
    /// </summary>
    private static bool Has(string text, string part)
    {
        return text.Contains(part, StringComparison.OrdinalIgnoreCase);
    }
}
