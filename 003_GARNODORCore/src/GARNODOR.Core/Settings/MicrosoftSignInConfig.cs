namespace GARNODOR.Core.Settings;

/// <summary>
/// Fixed configuration for signing in to Outlook.com / Microsoft 365 so GARNODOR can send through
/// smtp.office365.com (or smtp-mail.outlook.com for personal accounts) with OAuth2/XOAUTH2
/// instead of an app password.
///
/// PUBLIC CLIENT ID (NOT A SECRET): the Application (client) ID of a Microsoft Entra app
/// registration. There is no client secret; the app is a public client.
/// </summary>
public static class MicrosoftSignInConfig
{
    /// <summary>Public Application (client) ID of the Entra app registration.</summary>
    public const string ClientId = "YOUR_MICROSOFT_CLIENT_ID";

    /// <summary>Microsoft identity platform v2.0 /common authority (multi-tenant + personal accounts).</summary>
    public const string Authority = "https://login.microsoftonline.com/common/oauth2/v2.0";

    /// <summary>
    /// Both endpoints are Authority plus /authorize and /token; keep all three in step if the
    /// tenant segment changes.
    /// </summary>
    public const string AuthorizeEndpoint = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize";
    public const string TokenEndpoint = "https://login.microsoftonline.com/common/oauth2/v2.0/token";

    /// <summary>Exchange Online SMTP submission scope granting the ability to send mail as the
    /// signed-in user (not the Microsoft Graph Mail.Send permission).</summary>
    public const string SmtpSendScope = "https://outlook.office.com/SMTP.Send";

    /// <summary>
    /// Space-separated OAuth2 scopes to request at consent/first sign-in:
    ///  - https://outlook.office.com/SMTP.Send  (needed to send email as the user)
    ///  - offline_access                         (needed so Microsoft issues a refresh_token)
    ///  - openid / profile / email               (so we can see which Microsoft account signed in)
    /// </summary>
    public const string SignInScopes = SmtpSendScope + " offline_access openid profile email";

    /// <summary>
    /// Scopes to request when refreshing an existing session's access token.
    /// Identity scopes (openid/profile/email) are intentionally omitted here; a refresh only
    /// needs the resource scope plus offline_access.
    /// </summary>
    public const string RefreshScopes = SmtpSendScope + " offline_access";

    /// <summary>AuthMethod values: a password, or "sign in with Microsoft".</summary>
    public const string AuthMethodPassword = "Password";
    /// <summary>
    /// SmtpSettings.UsesMicrosoftSignIn compares against this case-insensitively, so a stored
    /// "microsoft" also counts.
    /// </summary>
    public const string AuthMethodMicrosoft = "Microsoft";

    /// <summary>
    /// Standard SMTP submission port, which uses STARTTLS; SmtpSettings.Port defaults to the same
    /// value.
    /// </summary>
    public const int SmtpPort = 587;
    public const string WorkSmtpHost = "smtp.office365.com";
    public const string PersonalSmtpHost = "smtp-mail.outlook.com";

    /// <summary>True when a real (non-placeholder) client id is configured.</summary>
    public static bool IsAvailable => Guid.TryParse(ClientId, out _);

    /// <summary>
    /// Well-known personal Microsoft account domains that must use the personal SMTP host.
    /// smtp.office365.com is for Work/School accounts; personal accounts use smtp-mail.outlook.com.
    /// </summary>
    private static readonly string[] PersonalDomains =
    {
        "outlook.com", "hotmail.com", "live.com", "msn.com", "passport.com",
        "outlook.ca", "hotmail.ca", "live.ca",
        "outlook.co.uk", "hotmail.co.uk", "live.co.uk",
        "outlook.com.au", "hotmail.com.au", "live.com.au",
        "outlook.fr", "hotmail.fr", "live.fr",
        "outlook.de", "hotmail.de", "live.de"
    };

    private static string DomainOf(string? email)
    {
        var e = (email ?? "").Trim();
        var at = e.LastIndexOf('@');
        return at < 0 || at == e.Length - 1 ? "" : e[(at + 1)..].ToLowerInvariant();
    }

    /// <summary>True when the email belongs to a Microsoft personal account domain.</summary>
    public static bool IsPersonalAccount(string? email)
    {
        // Whole-domain match only: a subdomain or a domain missing from PersonalDomains is treated
        // as work/school, and an empty domain is never personal.
        var d = DomainOf(email);
        return d.Length > 0 && Array.Exists(PersonalDomains, p => string.Equals(p, d, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Resolves the managed SMTP host for the account being signed in.
    /// Personal accounts (outlook.com/hotmail.com/live.com/...) -> smtp-mail.outlook.com;
    /// everything else (work/school or unknown) -> smtp.office365.com.
    /// </summary>
    public static string SmtpHostFor(string? email) =>
        IsPersonalAccount(email) ? PersonalSmtpHost : WorkSmtpHost;

    /// <summary>True when the given host is one of GARNODOR's managed Microsoft SMTP hosts.</summary>
    public static bool IsMicrosoftSmtpHost(string? host)
    {
        // Surrounding whitespace is ignored, but otherwise only an exact case-insensitive match of
        // the two managed hosts returns true.
        var h = (host ?? "").Trim();
        return h.Equals(WorkSmtpHost, StringComparison.OrdinalIgnoreCase)
            || h.Equals(PersonalSmtpHost, StringComparison.OrdinalIgnoreCase);
    }
}
