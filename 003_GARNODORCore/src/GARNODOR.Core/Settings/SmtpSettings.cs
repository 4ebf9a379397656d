namespace GARNODOR.Core.Settings;

/// <summary>
/// IsConfigured needs Host, FromEmail and credentials for the method; any AuthMethod other than
/// "Microsoft" in any casing, including empty, counts as password sign-in.
/// </summary>
public class SmtpSettings
{
    public string Host { get; set; } = "";
    /// <summary>
    /// Port is not checked by IsConfigured; a Microsoft sign-in without a stored refresh token is
    /// not configured, even when EncryptedPassword is set.
    /// </summary>
    public int Port { get; set; } = 587;
    public bool UseSsl { get; set; } = true;
    public string Username { get; set; } = "";

    /// <summary>Protected for this Windows user. Never write the raw password to settings.json.</summary>
    public string EncryptedPassword { get; set; } = "";

    /// <summary>
    /// How GARNODOR signs in to the SMTP server. One of:
    /// <list type="bullet">
    ///   <item><description><see cref="MicrosoftSignInConfig.AuthMethodMicrosoft"/> ("Microsoft"): OAuth2 (XOAUTH2) sign-in.</description></item>
    ///   <item><description><see cref="MicrosoftSignInConfig.AuthMethodPassword"/> ("Password"): classic mailbox password / app password.</description></item>
    /// </list>
    /// </summary>
    public string AuthMethod { get; set; } = MicrosoftSignInConfig.AuthMethodPassword;

    /// <summary>Microsoft account email that signed in with OAuth2; used as the XOAUTH2 user.</summary>
    public string MicrosoftAccount { get; set; } = "";

    /// <summary>
    /// Protected OAuth2 refresh token for the signed-in Microsoft account. Never written as plaintext.
    /// </summary>
    public string EncryptedMicrosoftRefreshToken { get; set; } = "";

    /// <summary>Address the user actually sends from.</summary>
    public string FromEmail { get; set; } = "";
    public string FromName { get; set; } = "";
    public string MailingAddress { get; set; } = "";
    public string FirstNameFallback { get; set; } = "there";
    /// <summary>Delay between successive sends.</summary>
    public int ThrottleMillisecondsBetweenSends { get; set; } = 750;

    /// <summary>True when this config signs in with the Microsoft/OAuth2 method.</summary>
    public bool UsesMicrosoftSignIn =>
        string.Equals(AuthMethod, MicrosoftSignInConfig.AuthMethodMicrosoft, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when a Microsoft account is connected and a refresh token is stored.</summary>
    public bool HasMicrosoftSignIn =>
        !string.IsNullOrWhiteSpace(MicrosoftAccount) && !string.IsNullOrWhiteSpace(EncryptedMicrosoftRefreshToken);

    /// <summary>
    /// Ready to send. For Microsoft sign-in this needs a connected account; for the password
    /// method it needs an encrypted mailbox password/app password.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(Host) &&
        !string.IsNullOrWhiteSpace(FromEmail) &&
        (UsesMicrosoftSignIn ? HasMicrosoftSignIn : !string.IsNullOrWhiteSpace(EncryptedPassword));
}
