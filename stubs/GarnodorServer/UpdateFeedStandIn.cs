namespace GarnodorServer;

/// <summary>
/// STAND-IN for the GARNODOR update feed (GET {tracking server}/api/updates, read by the app's
/// UpdateCheckService). Serves the JSON file it is given (--UpdateFeed path), re-read on every
/// request; 404 when none is given or the file is missing.
/// </summary>
public static class UpdateFeedStandIn
{
    public static void Map(WebApplication app, string? feedPath)
    {
        app.MapGet("/api/updates", () => File.Exists(feedPath)
            ? Results.Text(File.ReadAllText(feedPath), "application/json")
            : Results.NotFound());
    }
}
