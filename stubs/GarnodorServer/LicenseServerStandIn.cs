namespace GarnodorServer;

/// <summary>
/// STAND-IN for the GARNODOR license server (LicenseServerConfig.BaseUrl, reached by the app's
/// LicenseService at {base}/api/licenses/{activate|status|release}). It refuses every request,
/// so no key is ever activated through it.
/// </summary>
public static class LicenseServerStandIn
{
    public static void Map(WebApplication app)
    {
        app.Map("/api/licenses/{**action}", () => Results.Json(
            new { message = "This license server is a stand-in and refuses every license request." },
            statusCode: StatusCodes.Status403Forbidden));
    }
}
