/*
 * Keeps this computer's license state in two files under the app data directory: license.json
 * holds the key and the last confirmed license, and machine-id holds a random id created on first
 * use. Status, activate and release each POST the key, machine id and machine name to the server.
 * The reply is sorted into accepted, refused (4xx) or unreachable, which covers network, JSON and
 * timeout failures and any other status code. All reads and writes of license.json pass through
 * one semaphore, and the machine id through a static lock.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GARNODOR.Core.Licensing;

namespace GARNODOR.Services.Licensing;

/// <summary>
/// Client of the license server (<see cref="ServerUrl"/>): activates this computer's key, re-checks
/// it, releases it, and keeps the key and the last license the server confirmed (license.json) for
/// display. Only the server's yes passes the check: when it can't be reached, the check fails.
/// </summary>
public class LicenseService : ILicenseService
{
    /// <summary>Environment variable naming another license server, e.g. the stand-in on this machine.</summary>
    public const string ServerUrlVariable = "GARNODOR_LICENSE_SERVER_URL";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, for both the HTTP bodies and
    /// license.json.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Static, so every instance in the process shares it when reading or creating the machine-id
    /// file.
    /// </summary>
    private static readonly object MachineIdLock = new();

    private readonly IHttpClientFactory httpClientFactory;

    /// <summary>
    /// Per instance. It serializes this instance's reads, writes and deletes of license.json.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public LicenseService(IHttpClientFactory httpClientFactory)
    {
        this.httpClientFactory = httpClientFactory;
    }

    /// <summary>The license server in use: <see cref="LicenseServerConfig.BaseUrl"/> unless <see cref="ServerUrlVariable"/> is set.</summary>
    private static string ServerUrl =>
        (Environment.GetEnvironmentVariable(ServerUrlVariable) is { Length: > 0 } url ? url : LicenseServerConfig.BaseUrl).TrimEnd('/');

    private static string CachePath => Path.Combine(AppEditionInfo.DataDirectory, "license.json");

    private static string MachineIdPath => Path.Combine(AppEditionInfo.DataDirectory, "machine-id");

    /// <summary>
    /// With no stored key, returns NotActivated without contacting the server. Otherwise a returned
    /// license is stored and succeeds. A refusal drops the stored license but keeps the key, and
    /// returns Rejected. An unreachable server returns OfflineGraceExpired and leaves the file
    /// untouched.
    /// </summary>
    public async Task<LicenseCheckResult> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var cache = await LoadCacheAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(cache?.LicenseKey))
        {
            return LicenseCheckResult.Failure(LicenseCheckOutcome.NotActivated,
                $"{AppEditionInfo.ProductName} isn't activated on this computer yet. Enter your license key.");
        }

        var reply = await CallServerAsync("status", cache.LicenseKey, cancellationToken);
        if (reply.License is { } license)
        {
            cache.License = license;
            await SaveCacheAsync(cache, cancellationToken);
            return LicenseCheckResult.SuccessResult(license);
        }

        if (reply.Refused)
        {
            cache.License = null;
            await SaveCacheAsync(cache, cancellationToken);
            return LicenseCheckResult.Failure(LicenseCheckOutcome.Rejected, reply.Message);
        }

        return LicenseCheckResult.Failure(LicenseCheckOutcome.OfflineGraceExpired,
            $"The license couldn't be checked: {reply.Message} Connect to the internet and try again.");
    }

    /// <summary>
    /// The trimmed key is what gets sent and stored. A refusal returns Rejected and any other
    /// failure NotActivated; nothing is written unless the server returned a license.
    /// </summary>
    public async Task<LicenseCheckResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        var key = licenseKey.Trim();
        var reply = await CallServerAsync("activate", key, cancellationToken);
        // A 2xx reply whose body is JSON null also ends up here, with an empty message.
        if (reply.License is not { } license)
        {
            return LicenseCheckResult.Failure(
                reply.Refused ? LicenseCheckOutcome.Rejected : LicenseCheckOutcome.NotActivated, reply.Message);
        }

        await SaveCacheAsync(new LicenseCache { LicenseKey = key, License = license }, cancellationToken);
        return LicenseCheckResult.SuccessResult(license, "Activated.");
    }

    /// <summary>
    /// license.json is deleted only after the server accepts the release; a refusal or an
    /// unreachable server leaves it in place.
    /// </summary>
    public async Task<LicenseCheckResult> ReleaseThisComputerAsync(CancellationToken cancellationToken = default)
    {
        var cache = await LoadCacheAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(cache?.LicenseKey))
            return LicenseCheckResult.Failure(LicenseCheckOutcome.NotActivated, "This computer has no license to release.");

        var reply = await CallServerAsync("release", cache.LicenseKey, cancellationToken);
        if (!reply.Ok)
        {
            return LicenseCheckResult.Failure(
                reply.Refused ? LicenseCheckOutcome.Rejected : LicenseCheckOutcome.OfflineGraceExpired, reply.Message);
        }

        await gate.WaitAsync(cancellationToken);
        try
        {
            // File.Delete does nothing when the file is already gone.
            File.Delete(CachePath);
        }
        finally
        {
            gate.Release();
        }

        return new LicenseCheckResult
        {
            Success = true,
            Outcome = LicenseCheckOutcome.Success,
            Message = "The license was released from this computer."
        };
    }

    public async Task<string> GetActiveLicenseKeyAsync(CancellationToken cancellationToken = default)
    {
        return (await LoadCacheAsync(cancellationToken))?.LicenseKey ?? "";
    }

    public async Task<LicenseInfo?> GetCachedLicenseAsync(CancellationToken cancellationToken = default)
    {
        return (await LoadCacheAsync(cancellationToken))?.License;
    }

    /// <summary>
    /// Reuses the stored id when the file has non-blank text. Otherwise it writes a new
    /// 32-character hex GUID, replacing a blank file as well.
    /// </summary>
    public string GetOrCreateMachineId()
    {
        lock (MachineIdLock)
        {
            if (File.Exists(MachineIdPath) && File.ReadAllText(MachineIdPath).Trim() is { Length: > 0 } existing)
                return existing;

            var machineId = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(AppEditionInfo.DataDirectory);
            File.WriteAllText(MachineIdPath, machineId);
            return machineId;
        }
    }

    /// <summary>
    /// POSTs the key and machine to {server}/api/licenses/{action}. A 2xx answer is the server's yes
    /// (with the license for activate/status), a 4xx its no; anything else means it couldn't be reached.
    /// </summary>
    private async Task<ServerReply> CallServerAsync(string action, string licenseKey, CancellationToken cancellationToken)
    {
        // The machine id is read or created outside the try, so a file error at that point
        // propagates instead of being reported as unreachable.
        var request = new MachineRequest(licenseKey, GetOrCreateMachineId(), Environment.MachineName);
        // HTTP failures, JSON failures and timeouts become an unreachable reply; cancellation by
        // the caller and any other exception propagate.
        try
        {
            using var client = httpClientFactory.CreateClient();
            // Hitting the 20-second limit raises TaskCanceledException while the caller's token is
            // not cancelled, which the filter below counts as unreachable.
            client.Timeout = TimeSpan.FromSeconds(20);
            using var response = await client.PostAsJsonAsync($"{ServerUrl}/api/licenses/{action}", request, JsonOptions, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                // Release replies carry no license body, so only activate and status replies are
                // read.
                var license = action == "release"
                    ? null
                    : await response.Content.ReadFromJsonAsync<LicenseInfo>(JsonOptions, cancellationToken);
                return new ServerReply(true, false, license, "");
            }

            var code = (int)response.StatusCode;
            // Any 4xx is a refusal. Its message is the body's message property, otherwise the raw
            // body text, otherwise a generic line with the code.
            if (code is >= 400 and < 500)
            {
                var text = await response.Content.ReadAsStringAsync(cancellationToken);
                return new ServerReply(false, true, null, ReadMessage(text) ?? $"The license server refused this license key ({code}).");
            }

            // Other codes, such as 5xx, count as unreachable rather than refused.
            return new ServerReply(false, false, null, $"The license server answered {code} {response.ReasonPhrase}.");
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
                                   || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return new ServerReply(false, false, null, $"The license server couldn't be reached ({ex.Message}).");
        }
    }

    /// <summary>
    /// For a JSON body, returns its message property or null. Non-JSON text is returned trimmed,
    /// and blank text gives null.
    /// </summary>
    private static string? ReadMessage(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.TryGetProperty("message", out var message) ? message.GetString() : null;
        }
        catch (JsonException)
        {
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }
    }

    /// <summary>
    /// A missing, unreadable or malformed file reads as no cache, so the callers report
    /// NotActivated or a null license rather than an error.
    /// </summary>
    private async Task<LicenseCache?> LoadCacheAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            if (!File.Exists(CachePath))
                return null;

            await using var stream = File.OpenRead(CachePath);
            return await JsonSerializer.DeserializeAsync<LicenseCache>(stream, JsonOptions, cancellationToken);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return null;
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task SaveCacheAsync(LicenseCache cache, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(AppEditionInfo.DataDirectory);
            // The JSON is written to a .tmp file and then moved over license.json, so an
            // interrupted write leaves the previous license.json intact.
            var temporaryFile = CachePath + ".tmp";
            await using (var stream = File.Create(temporaryFile))
            {
                await JsonSerializer.SerializeAsync(stream, cache, JsonOptions, cancellationToken);
            }

            File.Move(temporaryFile, CachePath, overwrite: true);
        }
        finally
        {
            gate.Release();
        }
    }

    private sealed record MachineRequest(string LicenseKey, string MachineId, string MachineName);

    /// <summary>
    /// Ok means a 2xx answer and Refused a 4xx; when both are false, the server could not be
    /// reached or gave another code.
    /// </summary>
    private sealed record ServerReply(bool Ok, bool Refused, LicenseInfo? License, string Message);

    /// <summary>What license.json holds: the activated key and the license the server last confirmed.</summary>
    private sealed class LicenseCache
    {
        public string LicenseKey { get; set; } = "";
        public LicenseInfo? License { get; set; }
    }
}
