using System.Net;
using System.Text;
using System.Text.Json;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Licensing;
using GARNODOR.Core.Marketing;
using GARNODOR.Core.Settings;
using GARNODOR.Data;
using GARNODOR.Services.Export;
using GARNODOR.Services.Marketing.Email;
using GARNODOR.Services.Reporting;
using GARNODOR.Services.Settings;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using netDumbster.smtp;
using Xunit;

namespace GARNODOR.Tests;

public class EmailTests
{
    private const string TrackingBase = "http://127.0.0.1:5080";

    [Fact]
    public async Task Bulk_campaign_sends_to_the_sendable_businesses_with_merge_fields_and_tracking()
    {
        using var host = await MailTestKit.StartAsync();
        using var smtp = MailTestKit.StartSmtp();
        await MailTestKit.ConfigureSmtpAsync(host, smtp);
        await host.Services.GetRequiredService<ITrackingSettingsService>().SaveAsync(new TrackingSettings { BaseUrl = TrackingBase });
        MailTestKit.WriteLicenseKey("TEST-KEY-0001");

        using var scope = host.Services.CreateScope();
        var businesses = await MailTestKit.AddBusinessesAsync(scope,
            ("Alpha Bakery", "alpha@bakery.test"), ("Beta Cafe", "beta@cafe.test"),
            ("Gamma Deli", "gamma@deli.test"), ("Delta Diner", ""));
        await scope.ServiceProvider.GetRequiredService<IEmailSuppressionService>().AddAsync("gamma@deli.test", "Bounced");
        var bulk = scope.ServiceProvider.GetRequiredService<IBulkEmailService>();

        var prepared = await bulk.PrepareRecipientsAsync(businesses);
        Assert.Equal((2, 1, 1), (prepared.Sendable.Count, prepared.SuppressedCount, prepared.MissingEmailCount));

        var body = "<p>Hello {{BusinessName}} team</p>" + UnsubscribeLink.FooterInstruction();
        var campaign = await bulk.CreateCampaignAsync("Spring", "News for {{BusinessName}}", body, null, prepared);
        await bulk.SendCampaignAsync(campaign.Id, null, "tester");

        var tenant = TrackingTenantId.Compute("TEST-KEY-0001");
        var messages = smtp.ReceivedEmail.Select(MailTestKit.Parse).OrderBy(m => m.Subject).ToList();
        Assert.Equal(["News for Alpha Bakery", "News for Beta Cafe"], messages.Select(m => m.Subject));
        Assert.Contains("Hello Alpha Bakery team", messages[0].HtmlBody);
        Assert.All(messages, m => Assert.Contains($"{TrackingBase}/t/{tenant}/", m.HtmlBody));
        Assert.All(messages, m => Assert.Contains($"{TrackingBase}/u/{tenant}/", m.HtmlBody));
        Assert.All(messages, m => Assert.StartsWith($"<{TrackingBase}/u/{tenant}/", m.Headers["List-Unsubscribe"]));

        var recipients = await bulk.GetRecipientsAsync(campaign.Id);
        Assert.Equal(["Sent", "Sent", "Suppressed"], recipients.Select(r => r.Status).Order());
        var stored = await bulk.GetCampaignByIdAsync(campaign.Id);
        Assert.Equal(("Completed", 2), (stored!.Status, stored.SentCount));

        using var cancellation = new CancellationTokenSource();
        var stopped = await bulk.CreateCampaignAsync("Summer", "More news", body, null, await bulk.PrepareRecipientsAsync(businesses));
        await bulk.SendCampaignAsync(stopped.Id, new CancelOnReport(cancellation), "tester", cancellation.Token);
        stored = await bulk.GetCampaignByIdAsync(stopped.Id);
        Assert.Equal(("Cancelled", 1), (stored!.Status, stored.SentCount));
    }

    /// <summary>Stands for the user's Cancel, pressed as the first recipient is reported sent.</summary>
    private sealed class CancelOnReport(CancellationTokenSource cancellation) : IProgress<BulkEmailSendProgress>
    {
        public void Report(BulkEmailSendProgress value) => cancellation.Cancel();
    }

    [Fact]
    public async Task Dispatcher_sends_a_scheduled_campaign_once_it_is_due()
    {
        using var host = await MailTestKit.StartAsync();
        using var smtp = MailTestKit.StartSmtp();
        await MailTestKit.ConfigureSmtpAsync(host, smtp);

        int campaignId;
        using (var scope = host.Services.CreateScope())
        {
            var businesses = await MailTestKit.AddBusinessesAsync(scope, ("Alpha Bakery", "alpha@bakery.test"));
            var bulk = scope.ServiceProvider.GetRequiredService<IBulkEmailService>();
            var prepared = await bulk.PrepareRecipientsAsync(businesses);
            var scheduled = await bulk.ScheduleCampaignAsync("Later", "Hi {{BusinessName}}", "<p>Soon</p>", null, prepared,
                DateTime.UtcNow.AddSeconds(1), "planner");
            campaignId = scheduled.Id;
            var cancelled = await bulk.ScheduleCampaignAsync("Never", "Hi", "<p>Off</p>", null, prepared, DateTime.UtcNow.AddDays(1), "planner");
            Assert.True(await bulk.CancelScheduledCampaignAsync(cancelled.Id));
            Assert.Null((await bulk.GetCampaignByIdAsync(cancelled.Id))!.ScheduledSendAtUtc);
        }

        var dispatcher = host.Services.GetRequiredService<IScheduledCampaignDispatcherService>();
        var dispatched = new TaskCompletionSource<EmailCampaign>();
        dispatcher.CampaignDispatched += c => dispatched.TrySetResult(c);
        dispatcher.CampaignDispatchFailed += (_, ex) => dispatched.TrySetException(ex);
        dispatcher.Start();
        try
        {
            var notice = await dispatched.Task.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal((campaignId, 1), (notice.Id, notice.SentCount));
        }
        finally
        {
            dispatcher.Stop();
        }

        Assert.Equal("Hi Alpha Bakery", Assert.Single(smtp.ReceivedEmail).Subject);
        using var check = host.Services.CreateScope();
        var campaign = await check.ServiceProvider.GetRequiredService<IBulkEmailService>().GetCampaignByIdAsync(campaignId);
        Assert.Equal("Completed", campaign!.Status);
    }

    [Fact]
    public async Task Single_email_to_one_business_carries_its_attachment_and_no_tracking_without_a_license()
    {
        using var host = await MailTestKit.StartAsync();
        using var smtp = MailTestKit.StartSmtp();
        await MailTestKit.ConfigureSmtpAsync(host, smtp);
        var smtpSettings = host.Services.GetRequiredService<ISmtpSettingsService>();
        await smtpSettings.SaveAsync(await smtpSettings.LoadAsync(), ""); // an empty password keeps the stored one
        var file = Path.Combine(host.Root, "price-list.txt");
        await File.WriteAllTextAsync(file, "Bread 3.00");

        using var scope = host.Services.CreateScope();
        var business = (await MailTestKit.AddBusinessesAsync(scope, ("Alpha Bakery", "alpha@bakery.test")))[0];
        var bulk = scope.ServiceProvider.GetRequiredService<IBulkEmailService>();
        var prepared = await bulk.PrepareRecipientsAsync([business]);
        var campaign = await bulk.CreateCampaignAsync("Individual email: Alpha Bakery", "Prices", "<p>Hi {{BusinessName}}</p>", null, prepared);
        EmailCampaignFileStore.SaveAttachments(campaign.Id, [file]);
        await bulk.SendCampaignAsync(campaign.Id, null, "tester");

        var message = MailTestKit.Parse(Assert.Single(smtp.ReceivedEmail));
        Assert.Equal("alpha@bakery.test", Assert.Single(message.To.Mailboxes).Address);
        Assert.Contains("Hi Alpha Bakery", message.HtmlBody);
        Assert.DoesNotContain("/t/", message.HtmlBody);
        var attachment = Assert.IsAssignableFrom<MimePart>(Assert.Single(message.Attachments));
        Assert.Equal("price-list.txt", attachment.FileName);
    }

    [Fact]
    public async Task Report_sent_now_reaches_every_recipient_with_the_spreadsheet_attached()
    {
        using var host = await MailTestKit.StartAsync();
        using var smtp = MailTestKit.StartSmtp();
        await MailTestKit.ConfigureSmtpAsync(host, smtp);
        var preferencesService = host.Services.GetRequiredService<IUserPreferencesService>();
        var preferences = await preferencesService.LoadAsync();
        preferences.ReportRecipientEmails = "boss@garnodor.test; sales@garnodor.test";
        await preferencesService.SaveAsync(preferences);

        using var scope = host.Services.CreateScope();
        var result = await scope.ServiceProvider.GetRequiredService<IReportEmailSenderService>().SendReportAsync(
            "Stale", "Stale Businesses", "stale-businesses", [("Alpha Bakery", 40)],
            [new ExportColumn<(string Name, int Days)>("Business", r => r.Name), new ExportColumn<(string Name, int Days)>("Days", r => r.Days)],
            "Manual", "the last 30 days");

        Assert.True(result.Success, result.ErrorMessage);
        var message = MailTestKit.Parse(Assert.Single(smtp.ReceivedEmail));
        Assert.Equal(["boss@garnodor.test", "sales@garnodor.test"], message.To.Mailboxes.Select(m => m.Address));
        Assert.EndsWith(".xlsx", Assert.IsAssignableFrom<MimePart>(Assert.Single(message.Attachments)).FileName);
    }

    [Fact]
    public async Task Connection_test_succeeds_against_the_server_and_fails_clearly_on_a_closed_port()
    {
        using var host = await MailTestKit.StartAsync();
        using var smtp = MailTestKit.StartSmtp();
        var delivery = host.Services.GetRequiredService<IEmailDeliveryService>();

        await delivery.TestConnectionAsync(MailTestKit.Settings(smtp.Configuration.Port));

        var closedPort = MailTestKit.FreePort();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => delivery.TestConnectionAsync(MailTestKit.Settings(closedPort)));
        Assert.StartsWith($"Could not connect to the mail server 127.0.0.1:{closedPort}.", error.Message);
    }

    [Fact]
    public async Task Templates_save_load_and_delete()
    {
        using var host = await MailTestKit.StartAsync();
        using var scope = host.Services.CreateScope();
        var templates = scope.ServiceProvider.GetRequiredService<IEmailTemplateService>();

        var saved = await templates.SaveAsync(new EmailTemplate { Name = "Welcome", Subject = "Hi {{FirstName}}", BodyHtml = "<p>Hello</p>" });
        saved.Subject = "Hello {{FirstName}}";
        await templates.SaveAsync(saved);
        var loaded = Assert.Single(await templates.GetAllAsync());
        Assert.Equal(("Welcome", "Hello {{FirstName}}"), (loaded.Name, loaded.Subject));

        await templates.DeleteAsync(loaded.Id);
        Assert.Empty(await templates.GetAllAsync());
    }

    [Fact]
    public async Task Suppressions_add_one_add_many_and_remove()
    {
        using var host = await MailTestKit.StartAsync();
        using var scope = host.Services.CreateScope();
        var suppressions = scope.ServiceProvider.GetRequiredService<IEmailSuppressionService>();

        await suppressions.AddAsync("one@shop.test", "Manual");
        var result = await suppressions.AddManyAsync(["ONE@shop.test", "two@shop.test", "three@shop.test"], "Bounced");
        Assert.Equal(["two@shop.test", "three@shop.test"], result.Added);
        Assert.Equal(["ONE@shop.test"], result.AlreadyListed);

        var all = await suppressions.GetAllAsync();
        Assert.Equal(3, all.Count);
        await suppressions.RemoveAsync(all.Single(s => s.Email == "two@shop.test").Id);
        Assert.Equal(["one@shop.test", "three@shop.test"], (await suppressions.GetAllAsync()).Select(s => s.Email).Order());
    }
}

/// <summary>Arrangements shared by the e-mail, tracking and licence tests.</summary>
internal static class MailTestKit
{
    public static async Task<TestHost> StartAsync()
    {
        var host = new TestHost();
        await host.InitializeDatabaseAsync();
        return host;
    }

    /// <summary>An in-process SMTP server on 127.0.0.1 that keeps what it receives.</summary>
    public static SimpleSmtpServer StartSmtp() =>
        Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();

    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Plain SMTP without sign-in (no username), so no DPAPI-protected password is read; the
    /// password field only has to be non-empty for <see cref="SmtpSettings.IsConfigured"/>.
    /// </summary>
    public static SmtpSettings Settings(int port) => new()
    {
        Host = "127.0.0.1",
        Port = port,
        UseSsl = false,
        EncryptedPassword = "unused-without-username",
        FromEmail = "sales@garnodor.test",
        FromName = "Garnodor Sales",
        ThrottleMillisecondsBetweenSends = 0
    };

    public static Task ConfigureSmtpAsync(TestHost host, SimpleSmtpServer smtp) =>
        host.Services.GetRequiredService<ISmtpSettingsService>().SaveAsync(Settings(smtp.Configuration.Port), null);

    /// <summary>The key an earlier activation left in the licence cache (no validated licence with it).</summary>
    public static void WriteLicenseKey(string key) =>
        File.WriteAllText(Path.Combine(AppEditionInfo.DataDirectory, "license.json"), JsonSerializer.Serialize(new { licenseKey = key }));

    public static async Task<List<Business>> AddBusinessesAsync(IServiceScope scope, params (string Name, string Email)[] rows)
    {
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var businesses = rows.Select(r => new Business { BusinessName = r.Name, Email = r.Email }).ToList();
        db.Businesses.AddRange(businesses);
        await db.SaveChangesAsync();
        return businesses;
    }

    public static MimeMessage Parse(SmtpMessage message) =>
        MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(message.Data)));
}
