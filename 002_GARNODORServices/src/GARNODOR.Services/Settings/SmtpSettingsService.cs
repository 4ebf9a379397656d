/*
 * Stores SMTP settings as an indented JSON file in the application data directory, with the SMTP
 * password and a Microsoft refresh token kept as Base64 Windows DPAPI blobs tied to the current
 * user. Loads fall back to default settings when the file is missing, unreadable or corrupt. One
 * semaphore serializes reads and writes on this instance. SaveAsync writes the caller's whole
 * object, while the Microsoft sign-in methods re-read the stored file, change a few fields and
 * write it back. Every write goes to a temporary file that then replaces the real one.
 */
using GARNODOR.Core.Licensing;
using GARNODOR.Core.Settings;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GARNODOR.Services.Settings;

public class SmtpSettingsService : ISmtpSettingsService
{
    /// <summary>
    /// Case-insensitive binding lets a hand-edited file with differently cased property names still
    /// load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Extra DPAPI entropy for the SMTP password; a blob protected with it unprotects only when the
    /// same bytes are supplied again.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GARNODOR-Pro.SmtpSettings.v1");

    private readonly string filePath;

    /// <summary>
    /// Only serializes calls on this instance; it is not reentrant, so nothing may wait on it while
    /// already holding it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public SmtpSettingsService()
    {
        filePath = GetSettingsPath();
        // Creating the folder here means the temporary file in WriteAsync never fails for a
        // missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
    }

    public static string GetSettingsPath() =>
        Path.Combine(AppEditionInfo.DataDirectory, "smtp-settings.json");

    public async Task<SmtpSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);

        try
        {
            if (!File.Exists(filePath))
                return new SmtpSettings();

            try
            {
                await using var stream = File.OpenRead(filePath);

                var loaded = await JsonSerializer.DeserializeAsync<SmtpSettings>(
                    stream,
                    JsonOptions,
                    cancellationToken);

                // A file containing only the JSON literal null deserializes to null, which also
                // becomes default settings.
                return loaded ?? new SmtpSettings();
            }
            catch (JsonException)
            {
                return new SmtpSettings(); //json corrompido
            }
            catch (IOException)
            {
                return new SmtpSettings();
            }
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task SaveAsync(
        SmtpSettings settings,
        string? newPassword,
        CancellationToken cancellationToken = default)
    {
        // The password is encrypted before the gate is taken, so a DPAPI or platform failure
        // throws before the file is touched. The object is written as given, with no merge with
        // the stored file.
        ArgumentNullException.ThrowIfNull(settings);

        //null ou "" preserva a password atual; valor substitui e re-encripta.
        if (!string.IsNullOrEmpty(newPassword))
            settings.EncryptedPassword = Encrypt(newPassword);

        await gate.WaitAsync(cancellationToken);

        try
        {
            await WriteAsync(settings, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task SaveMicrosoftSignInAsync(
        string account,
        string refreshToken,
        CancellationToken cancellationToken = default)
    {
        // A whitespace-only account is rejected, but the token is only checked for being empty.
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrEmpty(refreshToken))
            throw new ArgumentException("A Microsoft sign-in needs both an account and a refresh token.");

        var encrypted = Protect(refreshToken, MicrosoftTokenEntropy);

        await UpdateStoredAsync(settings =>
        {
            // The password fields are left as they are, so ClearMicrosoftSignInAsync can switch
            // back to password sign-in.
            settings.AuthMethod = "Microsoft";
            settings.MicrosoftAccount = account.Trim();
            settings.EncryptedMicrosoftRefreshToken = encrypted;
        }, cancellationToken);
    }

    public async Task UpdateMicrosoftRefreshTokenAsync(
        string refreshToken,
        CancellationToken cancellationToken = default)
    {
        // An empty token returns without writing, so the stored token stays. AuthMethod is never
        // changed here.
        if (string.IsNullOrEmpty(refreshToken))
            return;

        var encrypted = Protect(refreshToken, MicrosoftTokenEntropy);

        await UpdateStoredAsync(
            settings => settings.EncryptedMicrosoftRefreshToken = encrypted,
            cancellationToken);
    }

    public Task ClearMicrosoftSignInAsync(CancellationToken cancellationToken = default) =>
        UpdateStoredAsync(settings =>
        {
            settings.AuthMethod = "Password";
            settings.MicrosoftAccount = "";
            settings.EncryptedMicrosoftRefreshToken = "";
        }, cancellationToken);

    /// <summary>
    /// Returns "" for a missing token, a blob from another user or entropy, or text that is not
    /// Base64, so callers cannot tell these cases apart.
    /// </summary>
    public string DecryptMicrosoftRefreshToken(SmtpSettings settings)
    {
        if (string.IsNullOrEmpty(settings.EncryptedMicrosoftRefreshToken))
            return "";

        try
        {
            return Unprotect(settings.EncryptedMicrosoftRefreshToken, MicrosoftTokenEntropy);
        }
        catch (CryptographicException)
        {
            return "";
        }
        catch (FormatException)
        {
            return "";
        }
    }

    /// <summary>
    /// Reads, changes and writes under one hold of the gate, so two concurrent updates cannot drop
    /// each other's changes. LoadAsync can't be called here because it would wait on the gate
    /// already held.
    /// </summary>
    private async Task UpdateStoredAsync(Action<SmtpSettings> change, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);

        try
        {
            var settings = new SmtpSettings();

            if (File.Exists(filePath))
            {
                try
                {
                    await using var stream = File.OpenRead(filePath);

                    settings = await JsonSerializer.DeserializeAsync<SmtpSettings>(
                        stream,
                        JsonOptions,
                        cancellationToken) ?? new SmtpSettings();
                }
                catch (JsonException)
                {
                    //A hand-edited, corrupt file is overwritten with a structurally valid one.
                    settings = new SmtpSettings();
                }
                catch (IOException)
                {
                    settings = new SmtpSettings();
                }
            }

            change(settings);
            await WriteAsync(settings, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task WriteAsync(SmtpSettings settings, CancellationToken cancellationToken)
    {
        // A failed serialization leaves the previous file untouched, with only the .tmp file left
        // behind.
        var temporaryFile = filePath + ".tmp";

        await using (var stream = new FileStream(
            temporaryFile,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 8192,
            useAsync: true))
        {
            await JsonSerializer.SerializeAsync(stream, settings, JsonOptions, cancellationToken);
        }

        // Replaces any existing settings file in a single move instead of rewriting it in place.
        File.Move(temporaryFile, filePath, overwrite: true);
    }

    public string EncryptPassword(string password)
    {
        // An empty password maps to "" and not to a blob, so DecryptPassword's empty check reads
        // it back as no password.
        if (string.IsNullOrEmpty(password))
            return "";

        return Encrypt(password);
    }

    public string DecryptPassword(SmtpSettings settings)
    {
        if (string.IsNullOrEmpty(settings.EncryptedPassword))
            return "";

        try
        {
            return Decrypt(settings.EncryptedPassword);
        }
        catch (CryptographicException)
        {
            // Password encrypted for a different Windows user/machine.
            return "";
        }
    }

    private static string Encrypt(string plainText) =>
        Protect(plainText, Entropy);

    private static string Decrypt(string encryptedBase64) =>
        Unprotect(encryptedBase64, Entropy);

    private static string Protect(string plainText, byte[] entropy)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "SMTP credential encryption relies on Windows DPAPI and requires Windows.");

        var bytes = Encoding.UTF8.GetBytes(plainText);

        // Base64 encoding below turns the binary blob into text that can be stored as a JSON
        // string.
        var protectedData = ProtectedData.Protect(
            bytes,
            entropy,
            DataProtectionScope.CurrentUser);

        return Convert.ToBase64String(protectedData);
    }

    private static string Unprotect(string encryptedBase64, byte[] entropy)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "SMTP credential encryption relies on Windows DPAPI and requires Windows.");

        var encryptedBytes = Convert.FromBase64String(encryptedBase64);

        var clearBytes = ProtectedData.Unprotect(
            encryptedBytes,
            entropy,
            DataProtectionScope.CurrentUser);

        return Encoding.UTF8.GetString(clearBytes);
    }

    /// <summary>
    /// Separate entropy keeps a token blob from being unprotected through the password path, and
    /// the reverse as well.
    /// </summary>
    private static readonly byte[] MicrosoftTokenEntropy =
        Encoding.UTF8.GetBytes("GARNODOR-Pro.MicrosoftSignIn.v1");
}
