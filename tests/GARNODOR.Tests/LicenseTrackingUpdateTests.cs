using System.Text.Json;
using System.Text.RegularExpressions;
using GARNODOR.Core.Licensing;
using GARNODOR.Core.Settings;
using GARNODOR.Services.Licensing;
using GARNODOR.Services.Marketing.Email;
using GARNODOR.Services.Settings;
using GARNODOR.Services.Updates;
using GarnodorServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GARNODOR.Tests;

/// <summary>The licence, tracking and update clients against the stand-in server (stubs/GarnodorServer) on 127.0.0.1.</summary>
public class LicenseTrackingUpdateTests
{
    [Fact]
    public async Task Pixel_and_unsubscribe_then_sync_record_the_open_and_suppress_the_address()
    {
        using var host = await MailTestKit.StartAsync();
        await using var server = await StandIn.StartAsync(host.Root);
        using var smtp = MailTestKit.StartSmtp();
        await MailTestKit.ConfigureSmtpAsync(host, smtp);
        await host.Services.GetRequiredService<ITrackingSettingsService>().SaveAsync(new TrackingSettings { BaseUrl = server.BaseUrl });
        MailTestKit.WriteLicenseKey("TEST-KEY-0002");

        using var scope = host.Services.CreateScope();
        var bulk = scope.ServiceProvider.GetRequiredService<IBulkEmailService>();
        var prepared = await bulk.PrepareRecipientsAsync(await MailTestKit.AddBusinessesAsync(scope, ("Alpha Bakery", "alpha@bakery.test")));
        var campaign = await bulk.CreateCampaignAsync("Spring", "News", "<p>Hi</p>" + Core.Marketing.UnsubscribeLink.FooterInstruction(), null, prepared);
        await bulk.SendCampaignAsync(campaign.Id, null, "tester");

        var html = MailTestKit.Parse(Assert.Single(smtp.ReceivedEmail)).HtmlBody ?? "";
        using var http = new HttpClient();
        (await http.GetAsync(Regex.Match(html, "src=\"([^\"]+\\.gif)\"").Groups[1].Value)).EnsureSuccessStatusCode();
        (await http.PostAsync(Regex.Match(html, "href=\"([^\"]+/u/[^\"]+)\"").Groups[1].Value, null)).EnsureSuccessStatusCode();

        var result = await scope.ServiceProvider.GetRequiredService<ITrackingSyncService>().SyncAsync();

        Assert.True(result.Success, result.Message);
        Assert.Equal((1, 1), (result.NewOpensRecorded, result.NewUnsubscribesRecorded));
        var recipient = Assert.Single(await bulk.GetRecipientsAsync(campaign.Id));
        Assert.Equal(1, recipient.OpenCount);
        Assert.Equal(recipient.Id, Assert.Single(await bulk.GetOpenEventsAsync(campaign.Id)).RecipientId);
        var suppressed = Assert.Single(await scope.ServiceProvider.GetRequiredService<IEmailSuppressionService>().GetAllAsync());
        Assert.Equal(("alpha@bakery.test", "Unsubscribed"), (suppressed.Email, suppressed.Reason));
    }

    [Fact]
    public async Task License_is_refused_by_the_server_and_a_cached_license_does_not_pass_without_it()
    {
        using var host = await MailTestKit.StartAsync();
        var license = host.Services.GetRequiredService<ILicenseService>();
        var server = await StandIn.StartAsync(host.Root);
        Environment.SetEnvironmentVariable(LicenseService.ServerUrlVariable, server.BaseUrl);
        try
        {
            var activation = await license.ActivateAsync("ABCD-EFGH-IJKL");
            Assert.Equal((false, LicenseCheckOutcome.Rejected), (activation.Success, activation.Outcome));
            Assert.Contains("refuses", activation.Message);
            var status = await license.GetStatusAsync();
            Assert.Equal((false, LicenseCheckOutcome.NotActivated), (status.Success, status.Outcome));

            WriteSnapshot();
            Assert.Equal(LicenseCheckOutcome.Rejected, (await license.GetStatusAsync()).Outcome);
            Assert.Null(await license.GetCachedLicenseAsync());

            await server.DisposeAsync();
            WriteSnapshot();
            var offline = await license.GetStatusAsync();
            Assert.Equal((false, LicenseCheckOutcome.OfflineGraceExpired), (offline.Success, offline.Outcome));
        }
        finally
        {
            Environment.SetEnvironmentVariable(LicenseService.ServerUrlVariable, null);
            await server.DisposeAsync();
        }
    }

    [Fact]
    public async Task Update_check_reports_a_newer_feed_version_and_no_update_when_the_server_is_down()
    {
        using var host = await MailTestKit.StartAsync();
        var server = await StandIn.StartAsync(host.Root);
        await File.WriteAllTextAsync(server.FeedPath,
            "{\"latest\":{\"version\":\"999.1.0\",\"downloadUrl\":\"https://updates.example/download\"}," +
            "\"messages\":[{\"id\":\"m1\",\"message\":\"Renew soon\"}]," +
            $"\"releaseNotes\":[{{\"version\":\"{System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version}\",\"notes\":\"Faster lists\"}}]}}");
        await host.Services.GetRequiredService<ITrackingSettingsService>().SaveAsync(new TrackingSettings { BaseUrl = server.BaseUrl });
        var updates = host.Services.GetRequiredService<IUpdateCheckService>();

        var update = await updates.CheckAsync();
        Assert.Equal((true, "999.1.0"), (update.IsUpdateAvailable, update.LatestVersion));
        Assert.Equal(999, (await updates.CheckUpgradeOfferAsync(1))!.TargetMajorVersion);
        Assert.Equal("Renew soon", (await updates.GetEditionMessageAsync())?.Message);
        updates.DismissMessage("m1");
        Assert.Null(await updates.GetEditionMessageAsync());
        Assert.Equal("Faster lists", (await updates.GetWhatsNewAsync())?.Notes);
        Assert.Null(await updates.GetWhatsNewAsync());

        await server.DisposeAsync();
        Assert.False((await updates.CheckAsync()).IsUpdateAvailable);
        Assert.False((await updates.CheckUpgradeOfferAsync(1))!.Available);
    }

    /// <summary>A licence cache as an earlier activation would leave it.</summary>
    private static void WriteSnapshot() =>
        File.WriteAllText(Path.Combine(AppEditionInfo.DataDirectory, "license.json"), JsonSerializer.Serialize(new
        {
            licenseKey = "ABCD-EFGH-IJKL",
            license = new { customerName = "Alpha Bakery", edition = "Pro" },
        }));

    /// <summary>The stand-in server started in this process on a free port of 127.0.0.1.</summary>
    private sealed class StandIn : IAsyncDisposable
    {
        private readonly WebApplication app;
        private bool stopped;

        private StandIn(WebApplication app, string baseUrl, string feedPath)
        {
            this.app = app;
            BaseUrl = baseUrl;
            FeedPath = feedPath;
        }

        public string BaseUrl { get; }

        public string FeedPath { get; }

        public static async Task<StandIn> StartAsync(string folder)
        {
            var baseUrl = $"http://127.0.0.1:{MailTestKit.FreePort()}";
            var feedPath = Path.Combine(folder, "update-feed.json");
            var app = StandInServer.Build(["--urls", baseUrl, "--UpdateFeed", feedPath]);
            await app.StartAsync();
            return new StandIn(app, baseUrl, feedPath);
        }

        public async ValueTask DisposeAsync()
        {
            if (stopped)
                return;

            stopped = true;
            await app.StopAsync();
            await app.DisposeAsync();
        }
    }
}
