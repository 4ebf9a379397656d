/*
 * Immutable record pairing an account string with its refresh token.
 */
namespace GARNODOR.Services.Settings;

public sealed record MicrosoftSignInResult(string Account, string RefreshToken);
