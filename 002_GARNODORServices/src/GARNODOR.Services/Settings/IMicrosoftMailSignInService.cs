using GARNODOR.Core.Settings;

namespace GARNODOR.Services.Settings;

/// <summary>
/// Interactive and silent OAuth 2.0 sign-in for Microsoft mailboxes (outlook.com /
/// Live.com / Hotmail), producing access tokens the SMTP transport can use.
/// </summary>
public interface IMicrosoftMailSignInService
{
    /// <summary>
    /// True when interactive sign-in is available.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Runs the interactive Microsoft sign-in flow and returns the
    /// resulting account and tokens.
    /// </summary>
    Task<MicrosoftSignInResult> SignInAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns an access token for the account configured in
    /// <paramref name="settings"/>, refreshing it when needed.
    /// </summary>
    Task<string> GetAccessTokenAsync(SmtpSettings settings, CancellationToken cancellationToken = default);

    /// <summary>
    /// Drop the in-memory access token so the next request obtains a fresh one.
    /// </summary>
    void ForgetCachedToken();
}
