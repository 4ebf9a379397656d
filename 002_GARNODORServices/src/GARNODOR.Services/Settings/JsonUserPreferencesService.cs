/*
 * Loads and saves a single preferences JSON file in the app data folder, with a one-slot semaphore
 * serializing loads and saves through the same instance. A missing, null, unreadable or malformed
 * file yields a default UserPreferences; a malformed file is renamed aside first. Saves write a
 * temp file and then move it over the real one.
 */
using System.Text.Json;
using GARNODOR.Core.Licensing;
using GARNODOR.Core.Settings;

namespace GARNODOR.Services.Settings;

/// <summary>Stores user preferences as a single JSON file in the app data folder.</summary>
public class JsonUserPreferencesService : IUserPreferencesService
{
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string filePath;
    /// <summary>
    /// Because of this gate, a load never reads the file while a save through this instance is
    /// replacing it.
    /// </summary>
    private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

    public JsonUserPreferencesService()
    {
        filePath = GetPreferencesPath();
        // Creating the folder up front lets the first save write its temp file.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
    }

    public static string GetPreferencesPath()
    {
        return Path.Combine(AppEditionInfo.DataDirectory, "preferences.json");
    }

    public async Task<UserPreferences> LoadAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);

        try
        {
            if (!File.Exists(filePath))
            {
                return new UserPreferences();
            }

            try
            {
                using FileStream stream = File.OpenRead(filePath);
                UserPreferences? preferences = await JsonSerializer.DeserializeAsync<UserPreferences>(stream, JsonOptions, cancellationToken);
                return preferences ?? new UserPreferences();
            }
            catch (JsonException)
            {
                // The using-declared stream was disposed when the try block ended, so this read no
                // longer holds the file when it is renamed.
                RecoverCorruptedPreferences();
                return new UserPreferences();
            }
            catch (IOException)
            {
                // IO and access errors return defaults but leave the file where it is, unlike
                // malformed JSON.
                return new UserPreferences();
            }
            catch (UnauthorizedAccessException)
            {
                return new UserPreferences();
            }
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task SaveAsync(UserPreferences preferences, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(preferences);

        await gate.WaitAsync(cancellationToken);

        try
        {
            // The timestamp is set on the caller's own object, so the caller sees the saved time
            // as well.
            preferences.UpdatedAtUtc = DateTime.UtcNow;

            string temporaryFile = filePath + ".tmp";
            await using (FileStream stream = new FileStream(temporaryFile, FileMode.Create, FileAccess.Write, FileShare.None, 16384, useAsync: true))
            {
                await JsonSerializer.SerializeAsync(stream, preferences, JsonOptions, cancellationToken);
            }

            // Replacing the file in one move means an interrupted write leaves at most a stray
            // .tmp, not a half-written preferences.json.
            File.Move(temporaryFile, filePath, overwrite: true);
        }
        finally
        {
            gate.Release();
        }
    }

    private void RecoverCorruptedPreferences()
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            string backupPath = Path.Combine(Path.GetDirectoryName(filePath)!, $"preferences-corrupt-{DateTime.Now:yyyyMMdd-HHmmss}.json");

            // With overwrite false, an existing corrupt copy with the same second-resolution name
            // makes the move throw. The error is swallowed, and the bad file stays in place.
            File.Move(filePath, backupPath, overwrite: false);
        }
        catch
        {
        }
    }
}
