using GARNODOR.Core.Licensing;

namespace GarnodorServer;

/// <summary>
/// STAND-IN for the GARNODOR tracking server (TrackingSettings.BaseUrl): a small working
/// replacement kept in memory. The pixel /t/{tenant}/{token}.gif records an open, GET or POST
/// /u/{tenant}/{token} records an unsubscribe, and /api/events and /api/unsubscribes (?sinceId=)
/// hand them back to the tenant of the X-Api-Key license key, as the app's TrackingSyncService reads them.
/// </summary>
public static class TrackingServerStandIn
{
    private const int PageSize = 500;

    private static readonly byte[] Pixel = Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7");

    public static void Map(WebApplication app)
    {
        var gate = new object();
        var opens = new List<(string Tenant, long EventId, string Token, DateTime OpenedAtUtc, string IpAddress, string UserAgent)>();
        var unsubscribes = new List<(string Tenant, long Id, string Token, DateTime UnsubscribedAtUtc)>();

        app.MapGet("/t/{tenant}/{token}.gif", (string tenant, string token, HttpContext http) =>
        {
            lock (gate)
            {
                opens.Add((tenant, opens.Count + 1, token, DateTime.UtcNow,
                    http.Connection.RemoteIpAddress?.ToString() ?? "", http.Request.Headers.UserAgent.ToString()));
            }

            return Results.File(Pixel, "image/gif");
        });

        IResult Unsubscribe(string tenant, string token)
        {
            lock (gate)
            {
                if (!unsubscribes.Any(u => u.Tenant == tenant && u.Token == token))
                    unsubscribes.Add((tenant, unsubscribes.Count + 1, token, DateTime.UtcNow));
            }

            return Results.Content("<html><body><p>You have been unsubscribed and will receive no more of these emails.</p></body></html>", "text/html");
        }

        app.MapGet("/u/{tenant}/{token}", Unsubscribe);
        app.MapPost("/u/{tenant}/{token}", Unsubscribe);

        app.MapGet("/api/events", (long? sinceId, HttpContext http) =>
        {
            if (TenantOf(http) is not { } tenant)
                return Results.Unauthorized();

            lock (gate)
            {
                return Results.Json(opens
                    .Where(o => o.Tenant == tenant && o.EventId > (sinceId ?? 0))
                    .Take(PageSize)
                    .Select(o => new { eventId = o.EventId, token = o.Token, openedAtUtc = o.OpenedAtUtc, ipAddress = o.IpAddress, userAgent = o.UserAgent })
                    .ToList());
            }
        });

        app.MapGet("/api/unsubscribes", (long? sinceId, HttpContext http) =>
        {
            if (TenantOf(http) is not { } tenant)
                return Results.Unauthorized();

            lock (gate)
            {
                return Results.Json(unsubscribes
                    .Where(u => u.Tenant == tenant && u.Id > (sinceId ?? 0))
                    .Take(PageSize)
                    .Select(u => new { id = u.Id, token = u.Token, unsubscribedAtUtc = u.UnsubscribedAtUtc })
                    .ToList());
            }
        });
    }

    /// <summary>
    /// The tenant of the request's license key (<see cref="TrackingTenantId"/>, as the app builds its
    /// URLs); null (401) without both key and machine id.
    /// </summary>
    private static string? TenantOf(HttpContext http)
    {
        var key = http.Request.Headers["X-Api-Key"].ToString();
        var machineId = http.Request.Headers["X-Machine-Id"].ToString();
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(machineId))
            return null;

        return TrackingTenantId.Compute(key);
    }
}
