/*
 * Fetches open events and then unsubscribes from the tracking service over HTTP, paging forward
 * from cursors saved in tracking settings. FetchPageAsync sends the license key and machine id as
 * headers and turns network failures and error status codes into a failed result instead of
 * throwing. Each page is processed and its cursor saved before the next page is requested, so a
 * later sync resumes where this one stopped. Unsubscribes are fetched only after the open-event
 * pages finish without error. A static semaphore runs syncs one at a time.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using GARNODOR.Core.Licensing;
using GARNODOR.Core.Marketing;
using GARNODOR.Core.Settings;
using GARNODOR.Data.Repositories;
using GARNODOR.Services.Licensing;
using GARNODOR.Services.Settings;

namespace GARNODOR.Services.Marketing.Email;

/// <summary>
/// Pulls open events and unsubscribes from the tracking service page by page, records new opens,
/// adds unsubscribed recipients to the suppression list and remembers the last synced ids.
/// </summary>
public class TrackingSyncService : ITrackingSyncService
{
    /// <summary>
    /// A page shorter than 500 items ends the loop, and MaxPagesPerSync caps one sync at 40 × 500 =
    /// 20,000 items per stream, leaving the rest for the next run.
    /// </summary>
    private const int PageSize = 500;
    private const int MaxPagesPerSync = 40;

    /// <summary>
    /// Static, so it serializes syncs across every instance in the process; a second caller waits
    /// for its turn, or is cancelled through its token, instead of being skipped.
    /// </summary>
    private static readonly SemaphoreSlim SyncGate = new(1, 1);

    private readonly ITrackingSettingsService trackingSettingsService;
    private readonly IEmailOpenEventRepository openEventRepository;
    private readonly IHttpClientFactory httpClientFactory;
    private readonly ILicenseService licenseService;
    private readonly IEmailSuppressionRepository suppressionRepository;

    public TrackingSyncService(
        ITrackingSettingsService trackingSettingsService,
        IEmailOpenEventRepository openEventRepository,
        IHttpClientFactory httpClientFactory,
        ILicenseService licenseService,
        IEmailSuppressionRepository suppressionRepository)
    {
        this.trackingSettingsService = trackingSettingsService;
        this.openEventRepository = openEventRepository;
        this.httpClientFactory = httpClientFactory;
        this.licenseService = licenseService;
        this.suppressionRepository = suppressionRepository;
    }

    public async Task<TrackingSyncResult> SyncAsync(CancellationToken cancellationToken = default)
    {
        await SyncGate.WaitAsync(cancellationToken);
        try
        {
            return await SyncCoreAsync(cancellationToken);
        }
        finally
        {
            SyncGate.Release();
        }
    }

    private async Task<TrackingSyncResult> SyncCoreAsync(CancellationToken cancellationToken)
    {
        var settings = await trackingSettingsService.LoadAsync(cancellationToken);
        var licenseKey = await licenseService.GetActiveLicenseKeyAsync(cancellationToken);
        // Without a license key no request is sent and the sync fails with this message.
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return new TrackingSyncResult
            {
                Success = false,
                Message = $"Email tracking requires an active {AppEditionInfo.ProductName} license. Activate your license under Settings first."
            };
        }

        var machineId = licenseService.GetOrCreateMachineId();
        var baseUrl = settings.EffectiveBaseUrl;

        using var client = httpClientFactory.CreateClient();
        // Bounds each page request to 20 seconds; a timeout reaches FetchPageAsync as a
        // TaskCanceledException.
        client.Timeout = TimeSpan.FromSeconds(20);

        var recorded = 0;
        var pagesFetched = 0;
        // Resumes from the highest event id saved by a previous sync and sends it as sinceId.
        var cursor = settings.LastSyncedEventId;

        while (true)
        {
            var (events, error) = await FetchPageAsync<RemoteOpenEventDto>(
                client, $"{baseUrl}/api/events?sinceId={cursor}", licenseKey, machineId, cancellationToken);

            if (error is not null)
            {
                // An error before anything was recorded fails the whole sync. After some opens
                // were recorded, the result is a partial success because those pages already
                // advanced the saved cursor. In both cases unsubscribes are not fetched on this
                // run.
                if (recorded == 0) return error;
                return new TrackingSyncResult
                {
                    Success = true,
                    NewOpensRecorded = recorded,
                    Message = $"Recorded {recorded} new open(s); the rest will be fetched on the next sync. ({error.Message})"
                };
            }

            if (events is null) break;

            pagesFetched++;
            var highestEventId = cursor;
            foreach (var evt in events.OrderBy(x => x.EventId))
            {
                var recipient = await openEventRepository.GetRecipientByTokenAsync(evt.Token, cancellationToken);
                if (recipient is not null)
                {
                    var openEvent = new EmailOpenEvent
                    {
                        RemoteEventId = evt.EventId,
                        RecipientId = recipient.Id,
                        OpenedAtUtc = AsUtc(evt.OpenedAtUtc),
                        IpAddress = evt.IpAddress,
                        UserAgent = evt.UserAgent
                    };
                    // The open is counted only when the repository reports that it was stored.
                    if (await openEventRepository.RecordOpenAsync(openEvent, cancellationToken))
                        recorded++;
                }

                // Events whose token matches no recipient still advance the cursor, so they are
                // not requested again.
                if (evt.EventId > highestEventId)
                    highestEventId = evt.EventId;
            }

            // The cursor is saved after every page that advanced it, so a failure on a later page
            // does not re-fetch earlier pages. An empty page skips the save.
            if (highestEventId != cursor)
            {
                cursor = highestEventId;
                settings.LastSyncedEventId = cursor;
                await trackingSettingsService.SaveAsync(settings, cancellationToken);
            }

            // A short page means the backlog is drained. For example, 1,200 waiting events arrive
            // as pages of 500, 500 and 200, and the loop stops after the third page.
            if (events.Count < PageSize || pagesFetched >= MaxPagesPerSync) break;
        }

        // An unsubscribe failure is appended to the message but leaves Success true and keeps the
        // opens already recorded.
        var (unsubscribed, unsubscribeError) = await SyncUnsubscribesAsync(
            client, baseUrl, settings, licenseKey, machineId, cancellationToken);

        var message = recorded == 0 ? "No new opens since last sync." : $"Recorded {recorded} new open(s).";
        if (unsubscribed > 0)
            message += $" {unsubscribed} recipient(s) unsubscribed and were added to the suppression list.";
        if (unsubscribeError is not null)
            message += $" Unsubscribes will be checked again on the next sync. ({unsubscribeError})";

        return new TrackingSyncResult
        {
            Success = true,
            NewOpensRecorded = recorded,
            NewUnsubscribesRecorded = unsubscribed,
            Message = message
        };
    }

    private async Task<(int Added, string? Error)> SyncUnsubscribesAsync(
        HttpClient client,
        string baseUrl,
        TrackingSettings settings,
        string licenseKey,
        string machineId,
        CancellationToken cancellationToken)
    {
        var added = 0;
        var pagesFetched = 0;
        // Uses its own saved cursor, independent of the open-event cursor.
        var cursor = settings.LastSyncedUnsubscribeId;

        while (true)
        {
            // With notFoundMeansEmpty, a 404 from this endpoint means no unsubscribes rather than
            // an error.
            var (items, error) = await FetchPageAsync<RemoteUnsubscribeDto>(
                client, $"{baseUrl}/api/unsubscribes?sinceId={cursor}", licenseKey, machineId, cancellationToken,
                notFoundMeansEmpty: true);

            // Returns the count added so far; pages already processed have their cursor saved.
            if (error is not null)
                return (added, error.Message);

            if (items is null || items.Count == 0) break;

            pagesFetched++;
            var highestId = cursor;
            foreach (var item in items.OrderBy(x => x.Id))
            {
                var recipient = await openEventRepository.GetRecipientByTokenAsync(item.Token, cancellationToken);
                // Tokens with no recipient or a blank email add nothing, but their id still
                // advances the cursor.
                if (recipient is not null && !string.IsNullOrWhiteSpace(recipient.Email))
                {
                    // Checking first keeps an address that is already suppressed from being added
                    // again or counted.
                    if (!await suppressionRepository.IsSuppressedAsync(recipient.Email, cancellationToken))
                    {
                        await suppressionRepository.AddAsync(recipient.Email, "Unsubscribed", cancellationToken);
                        added++;
                    }
                }

                if (item.Id > highestId)
                    highestId = item.Id;
            }

            if (highestId != cursor)
            {
                cursor = highestId;
                settings.LastSyncedUnsubscribeId = cursor;
                await trackingSettingsService.SaveAsync(settings, cancellationToken);
            }

            if (items.Count < PageSize || pagesFetched >= MaxPagesPerSync) break;
        }

        return (added, null);
    }

    /// <summary>
    /// Returns exactly one of items and error. Items is an empty list when the body deserializes to
    /// null or, with notFoundMeansEmpty, when the response is 404.
    /// </summary>
    private static async Task<(List<T>? Items, TrackingSyncResult? Error)> FetchPageAsync<T>(
        HttpClient client,
        string requestUri,
        string licenseKey,
        string machineId,
        CancellationToken cancellationToken,
        bool notFoundMeansEmpty = false)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        request.Headers.Add("X-Api-Key", licenseKey);
        request.Headers.Add("X-Machine-Id", machineId);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        HttpResponseMessage response;
        try
        {
            // Cancelling the caller's token also surfaces as TaskCanceledException, so it is
            // reported with the timeout message.
            response = await client.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            return (null, Fail($"Could not reach the tracking service: {ex.Message}"));
        }
        catch (TaskCanceledException)
        {
            return (null, Fail("The tracking service did not respond in time."));
        }

        using (response)
        {
            // 401, 503 and 429 get specific messages before the generic non-success check.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return (null, Fail($"The tracking service rejected this license. Make sure your {AppEditionInfo.ProductName} license is active and this machine matches your activation."));

            if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                return (null, Fail("The tracking service couldn't reach the license server to verify this license right now. Try again shortly."));

            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                return (null, Fail("The tracking service is rate-limiting requests right now. Try again in a minute."));

            // Checked before IsSuccessStatusCode so that a 404 is not reported as an error.
            if (notFoundMeansEmpty && response.StatusCode == HttpStatusCode.NotFound)
                return (new List<T>(), null);

            if (!response.IsSuccessStatusCode)
                return (null, Fail($"Tracking service returned {(int)response.StatusCode} {response.ReasonPhrase}."));

            // A body that is not valid JSON for List<T> makes ReadFromJsonAsync throw, and that
            // exception is not caught here.
            var items = await response.Content.ReadFromJsonAsync<List<T>>(cancellationToken) ?? new List<T>();
            return (items, null);
        }
    }

    /// <summary>
    /// Local values are converted to UTC, but Unspecified values are only relabelled; for example,
    /// 10:00 Unspecified becomes 10:00 UTC.
    /// </summary>
    private static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    /// <summary>
    /// Builds the failed result that FetchPageAsync returns and that SyncCoreAsync may pass
    /// straight back to its caller.
    /// </summary>
    private static TrackingSyncResult Fail(string message) =>
        new() { Success = false, Message = message };
}
