using System.Text.Json;
using GARNODOR.Core.Licensing;
using GARNODOR.Core.Reporting;

namespace GARNODOR.Services.Reporting;

/// <summary>
/// File-backed implementation of <see cref="IReportScheduleSettingsService"/>. Settings live
/// in the app's data directory.
/// </summary>
public class ReportScheduleSettingsService : IReportScheduleSettingsService
{
    /// <summary>
    /// Property names are read without regard to case, so hand-edited files with different casing
    /// still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string filePath;
    /// <summary>
    /// This gate serialises loads and saves within this instance only. It does not coordinate
    /// separate instances or processes.
    /// </summary>
    private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

    public ReportScheduleSettingsService()
    {
        filePath = GetSettingsPath();
        // The data directory is created up front so the first save cannot fail on a missing
        // folder.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
    }

    public static string GetSettingsPath()
    {
        return Path.Combine(AppEditionInfo.DataDirectory, "report-schedules.json");
    }

    public async Task<ReportScheduleSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            // A missing, unparseable or unreadable file yields default settings. A corrupt file is
            // therefore silently replaced by the next save.
            if (!File.Exists(filePath))
            {
                return new ReportScheduleSettings();
            }

            try
            {
                await using FileStream stream = File.OpenRead(filePath);
                ReportScheduleSettings? loaded = await JsonSerializer.DeserializeAsync<ReportScheduleSettings>(stream, JsonOptions, cancellationToken);
                return loaded ?? new ReportScheduleSettings();
            }
            catch (JsonException)
            {
                return new ReportScheduleSettings();
            }
            catch (IOException)
            {
                return new ReportScheduleSettings();
            }
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task SaveAsync(ReportScheduleSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        await gate.WaitAsync(cancellationToken);
        try
        {
            // The settings are written to a temp file and then moved over the target. An
            // interrupted write leaves the previous file intact. A leftover .tmp is truncated by
            // the next save.
            string temporaryFile = filePath + ".tmp";
            await using (FileStream stream = new FileStream(temporaryFile, FileMode.Create, FileAccess.Write, FileShare.None, 8192, useAsync: true))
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
