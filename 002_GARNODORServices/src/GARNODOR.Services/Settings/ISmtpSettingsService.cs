using GARNODOR.Core.Settings;

namespace GARNODOR.Services.Settings;

/// <summary>
/// Loads and updates the SMTP credentials used to send consumer notifications.
/// This service is the only place that crosses the encryption boundary for
/// the stored secrets.
/// </summary>
public interface ISmtpSettingsService
{
    /// <summary>Returns the single settings row.</summary>
    Task<SmtpSettings> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Persists the supplied settings. Pass a non-empty <paramref name="newPassword"/> to
    /// re-encrypt and store it; pass <c>null</c> or empty to leave the existing ciphertext untouched.
    /// </summary>
    Task SaveAsync(SmtpSettings settings, string? newPassword, CancellationToken cancellationToken = default);

    /// <summary>Decrypts the stored password blob, returning empty string when no blob exists.</summary>
    string DecryptPassword(SmtpSettings settings);

    /// <summary>Encrypts the supplied plaintext password for storage.</summary>
    string EncryptPassword(string password);

    /// <summary>
    /// IDEA #24 — stores the result of a successful Microsoft OAuth sign-in:
    /// the account address and the refresh token.
    /// </summary>
    Task SaveMicrosoftSignInAsync(string account, string refreshToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// IDEA #24 — overwrites the cached refresh token, used when the
    /// OAuth refresh-token grant rotates a token.
    /// </summary>
    Task UpdateMicrosoftRefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// IDEA #24 — forget every persisted Microsoft OAuth artifact.
    /// </summary>
    Task ClearMicrosoftSignInAsync(CancellationToken cancellationToken = default);

    /// <summary>Decrypts the stored Microsoft refresh token.</summary>
    string DecryptMicrosoftRefreshToken(SmtpSettings settings);
}
