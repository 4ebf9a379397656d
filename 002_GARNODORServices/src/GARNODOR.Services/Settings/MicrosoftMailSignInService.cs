using GARNODOR.Core.Settings;

namespace GARNODOR.Services.Settings;

/// <summary>
/// STAND-IN for Microsoft sign-in (login.microsoftonline.com OAuth 2.0). Not rebuilt: this copy has
/// only the placeholder client id (<see cref="MicrosoftSignInConfig.ClientId"/>), so it reports
/// sign-in unavailable and every call that needs Microsoft says so plainly.
/// </summary>
public class MicrosoftMailSignInService : IMicrosoftMailSignInService
{
    private const string Unavailable =
        "Sign in with Microsoft isn't set up in this copy of the program. Use a username and password for outgoing email.";

    public bool IsAvailable => false;

    public Task<MicrosoftSignInResult> SignInAsync(CancellationToken cancellationToken = default) =>
        Task.FromException<MicrosoftSignInResult>(new InvalidOperationException(Unavailable));

    public Task<string> GetAccessTokenAsync(SmtpSettings settings, CancellationToken cancellationToken = default) =>
        Task.FromException<string>(new InvalidOperationException(Unavailable));

    public void ForgetCachedToken()
    {
    }
}
