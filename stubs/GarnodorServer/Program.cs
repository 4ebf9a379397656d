namespace GarnodorServer;

/// <summary>
/// STAND-IN server: one small program standing in, on this machine, for the three hosts GARNODOR
/// talks to over HTTP: the license server (<see cref="LicenseServerStandIn"/>, refuses everything),
/// the tracking server (<see cref="TrackingServerStandIn"/>) and the update feed
/// (<see cref="UpdateFeedStandIn"/>).
/// Start: dotnet run --project stubs/GarnodorServer -- --urls http://127.0.0.1:5080 [--UpdateFeed feed.json]
/// </summary>
public static class StandInServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);

        var app = builder.Build();
        LicenseServerStandIn.Map(app);
        TrackingServerStandIn.Map(app);
        UpdateFeedStandIn.Map(app, app.Configuration["UpdateFeed"]);
        return app;
    }
}
