/*
 * Stores tracking settings as JSON in the application data directory, with no encrypted fields. A
 * one-permit semaphore lets only one load or save of an instance run at a time. Loading falls back
 * to defaults when the file is missing or cannot be read or parsed. Saving writes a temporary file
 * first and then moves it over the real one.
 */
using GARNODOR.Core.Licensing;
using GARNODOR.Core.Settings;
using System.Text.Json;

namespace GARNODOR.Services.Settings;

public class TrackingSettingsService : ITrackingSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string filePath;

    private readonly SemaphoreSlim gate = new(1, 1);

    public TrackingSettingsService()
    {
        filePath = GetSettingsPath();
        // Creating the data folder here lets the first save create its temporary file.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
    }

    public static string GetSettingsPath() =>
        Path.Combine(AppEditionInfo.DataDirectory, "tracking-settings.json");

    /// <summary>
    /// Defaults come back for a missing, malformed or unreadable file, and nothing is written back.
    /// </summary>
    public async Task<TrackingSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);

        try
        {
            if (!File.Exists(filePath))
                return new TrackingSettings();

            try
            {
                await using var stream = File.OpenRead(filePath);

                var loaded = await JsonSerializer.DeserializeAsync<TrackingSettings>(
                    stream,
                    JsonOptions,
                    cancellationToken);

                return loaded ?? new TrackingSettings();
            }
            catch (JsonException)
            {
                return new TrackingSettings();
            }
            catch (IOException)
            {
                return new TrackingSettings();
            }
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task SaveAsync(TrackingSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        await gate.WaitAsync(cancellationToken);

        try
        {
            // The stream is closed before the move, and the move replaces the file in one step, so
            // readers never see partial JSON.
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

            File.Move(temporaryFile, filePath, overwrite: true);
        }
        finally
        {
            gate.Release();
        }
    }
}
