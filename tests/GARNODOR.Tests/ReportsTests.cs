using ClosedXML.Excel;
using GARNODOR.Core.Crm;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;
using GARNODOR.Core.Reporting;
using GARNODOR.Data;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.Crm;
using GARNODOR.Services.Export;
using GARNODOR.Services.Marketing.Email;
using GARNODOR.Services.Opportunities;
using GARNODOR.Services.Reporting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GARNODOR.Tests;

public class ReportsTests
{
    private static readonly DateTime Now = DateTime.UtcNow;

    /// <summary>A host over a fresh database holding the given businesses, added through the business service.</summary>
    private static async Task<(TestHost Host, IServiceProvider Services, int[] Ids)> StartAsync(params Business[] businesses)
    {
        var host = new TestHost();
        await host.InitializeDatabaseAsync();
        var services = host.Services.CreateScope().ServiceProvider;
        foreach (var business in businesses)
            await services.GetRequiredService<IBusinessService>().AddAsync(business);
        return (host, services, businesses.Select(b => b.Id).ToArray());
    }

    private static Task<Opportunity> DealAsync(IServiceProvider services, int businessId, string name, string stage, decimal value, string rep, DateTime? closedAt = null)
        => services.GetRequiredService<IOpportunityService>().SaveAsync(new Opportunity
        {
            BusinessId = businessId, Name = name, Stage = stage, EstimatedValue = value, AssignedUser = rep,
            WonAt = stage == OpportunityStages.Won ? closedAt : null, LostAt = stage == OpportunityStages.Lost ? closedAt : null,
        }, rep);

    /// <summary>Exports a report's rows as its view model does and reads both files back.</summary>
    private static async Task CheckExportAsync<T>(IServiceProvider services, string root, string displayName, IReadOnlyList<T> rows, IReadOnlyList<ExportColumn<T>> columns)
    {
        var export = services.GetRequiredService<IDataExportService>();
        Assert.NotEmpty(rows);
        var csv = Path.Combine(root, displayName.Replace('/', '-') + ".csv");
        var xlsx = Path.ChangeExtension(csv, ".xlsx");
        await export.ExportToCsvAsync(rows, columns, csv);
        await export.ExportToExcelAsync(rows, columns, xlsx, displayName);

        var lines = await File.ReadAllLinesAsync(csv);
        Assert.Equal(string.Join(",", columns.Select(c => c.Header.Contains(',') ? $"\"{c.Header}\"" : c.Header)), lines[0]);
        Assert.Equal(rows.Count + 1, lines.Length);
        using var workbook = new XLWorkbook(xlsx);
        var sheet = workbook.Worksheets.Single();
        Assert.Equal(columns.Select(c => c.Header), sheet.Row(1).Cells(1, columns.Count).Select(c => c.GetString()));
        Assert.Equal(rows.Count + 1, sheet.LastRowUsed()!.RowNumber());
    }

    [Fact]
    public async Task Pipeline_velocity_counts_days_in_the_pipeline_and_since_entering_the_recorded_stage()
    {
        var (host, services, ids) = await StartAsync(new Business { BusinessName = "Alder Books" });
        using var _ = host;
        var open = await DealAsync(services, ids[0], "Shelving", OpportunityStages.Lead, 1200, "ana");
        open.Stage = OpportunityStages.Proposal;
        await services.GetRequiredService<IOpportunityService>().SaveAsync(open, "ana");
        var won = await DealAsync(services, ids[0], "Signage", OpportunityStages.Won, 300, "ben", Now.AddDays(-1));
        var db = services.GetRequiredService<AppDbContext>();
        await db.Opportunities.Where(o => o.Id == open.Id).ExecuteUpdateAsync(s => s.SetProperty(o => o.CreatedAt, Now.AddDays(-10.1)));
        await db.Opportunities.Where(o => o.Id == won.Id).ExecuteUpdateAsync(s => s.SetProperty(o => o.CreatedAt, Now.AddDays(-6.1)));
        await db.OpportunityStageHistory.Where(h => h.ToStage == OpportunityStages.Proposal).ExecuteUpdateAsync(s => s.SetProperty(h => h.ChangedAt, Now.AddDays(-4.1)));
        await db.OpportunityStageHistory.Where(h => h.ToStage == OpportunityStages.Won).ExecuteUpdateAsync(s => s.SetProperty(h => h.ChangedAt, Now.AddDays(-3.1)));

        var rows = await services.GetRequiredService<IPipelineVelocityReportService>().GetRowsAsync(null, null);

        Assert.Equal(
            [("Shelving", "Alder Books", 10, 4, 2, false), ("Signage", "Alder Books", 5, 2, 1, true)],
            rows.Select(r => (r.OpportunityName, r.BusinessName, r.DaysInPipeline, r.DaysInCurrentStage, r.StageChangeCount, r.ClosedAt.HasValue)));
    }

    [Fact]
    public async Task Sales_rep_performance_totals_open_won_and_lost_deals_per_rep()
    {
        var (host, services, ids) = await StartAsync(new Business { BusinessName = "Alder Books" });
        using var _ = host;
        await DealAsync(services, ids[0], "A1", OpportunityStages.Proposal, 1000, "ana");
        await DealAsync(services, ids[0], "A2", OpportunityStages.Won, 500, " ana ");
        await DealAsync(services, ids[0], "B1", OpportunityStages.Won, 300, "ben");
        await DealAsync(services, ids[0], "B2", OpportunityStages.Lost, 200, "ben");
        await DealAsync(services, ids[0], "U1", OpportunityStages.Lead, 50, "");

        var rows = await services.GetRequiredService<ISalesRepPerformanceReportService>().GetRowsAsync(null, null);

        Assert.Equal(
            [("ana", 1, 1000m, 1, 500m, 0, 0m, 100.0), ("ben", 0, 0m, 1, 300m, 1, 200m, 50.0), ("Unassigned", 1, 50m, 0, 0m, 0, 0m, 0.0)],
            rows.Select(r => (r.AssignedUser, r.OpenCount, r.OpenValue, r.WonCount, r.WonValue, r.LostCount, r.LostValue, r.WinRatePercent)));
    }

    [Theory]
    [InlineData(0, 0, 1)]   // "to" is the whole chosen day: today's deal is in
    [InlineData(1, null, 0)]
    public async Task Created_date_ranges_run_from_the_first_day_through_the_whole_last_day(int? fromDays, int? toDays, int expected)
    {
        var (host, services, ids) = await StartAsync(new Business { BusinessName = "Alder Books" });
        using var _ = host;
        await DealAsync(services, ids[0], "A1", OpportunityStages.Lead, 10, "ana");
        DateTime? Day(int? offset) => offset is { } days ? DateTime.Today.AddDays(days) : null;

        var rows = await services.GetRequiredService<ISalesRepPerformanceReportService>().GetRowsAsync(Day(fromDays), Day(toDays));

        Assert.Equal(expected, rows.Count);
    }

    [Fact]
    public async Task Won_lost_trend_groups_closed_deals_by_the_local_month_they_closed_in()
    {
        // UTC+14: a deal closed at noon UTC on 31 March closed on 1 April here.
        var zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Pacific/Kiritimati");
        TimeZoneInfo.ClearCachedData();
        try
        {
            var (host, services, ids) = await StartAsync(new Business { BusinessName = "Alder Books" });
            using var _ = host;
            await DealAsync(services, ids[0], "W1", OpportunityStages.Won, 500, "ana", new DateTime(2026, 3, 15, 12, 0, 0));
            await DealAsync(services, ids[0], "L1", OpportunityStages.Lost, 150, "ana", new DateTime(2026, 3, 20, 12, 0, 0));
            await DealAsync(services, ids[0], "L2", OpportunityStages.Lost, 200, "ana", new DateTime(2026, 3, 31, 12, 0, 0));
            await DealAsync(services, ids[0], "W2", OpportunityStages.Won, 700, "ana", new DateTime(2026, 5, 2, 12, 0, 0));
            await DealAsync(services, ids[0], "Open", OpportunityStages.Proposal, 900, "ana");
            var report = services.GetRequiredService<IWonLostMonthlyTrendReportService>();

            var all = await report.GetRowsAsync(null, null);
            var fromApril = await report.GetRowsAsync(new DateTime(2026, 4, 1), null);

            Assert.Equal(
                [(new DateTime(2026, 3, 1), 1, 500m, 1, 150m, 50.0), (new DateTime(2026, 4, 1), 0, 0m, 1, 200m, 0.0), (new DateTime(2026, 5, 1), 1, 700m, 0, 0m, 100.0)],
                all.Select(r => (r.MonthStart, r.WonCount, r.WonValue, r.LostCount, r.LostValue, r.WinRatePercent)));
            Assert.Equal([new DateTime(2026, 4, 1), new DateTime(2026, 5, 1)], fromApril.Select(r => r.MonthStart));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public async Task Campaign_performance_counts_each_campaigns_sends_suppressions_and_opens()
    {
        using var host = await MailTestKit.StartAsync();
        using var smtp = MailTestKit.StartSmtp();
        await MailTestKit.ConfigureSmtpAsync(host, smtp);
        using var scope = host.Services.CreateScope();
        var businesses = await MailTestKit.AddBusinessesAsync(scope, ("Alpha", "a@x.test"), ("Beta", "b@x.test"), ("Gamma", "g@x.test"));
        await scope.ServiceProvider.GetRequiredService<IEmailSuppressionService>().AddAsync("g@x.test", "Bounced");
        var bulk = scope.ServiceProvider.GetRequiredService<IBulkEmailService>();
        var campaign = await bulk.CreateCampaignAsync("Spring", "Hi", "<p>Hi</p>" + UnsubscribeLink.FooterInstruction(), null, await bulk.PrepareRecipientsAsync(businesses));
        await bulk.SendCampaignAsync(campaign.Id, null, "ana");
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        await db.EmailCampaignRecipients.Where(r => r.Email == "a@x.test").ExecuteUpdateAsync(s => s.SetProperty(r => r.OpenCount, 2));

        var row = Assert.Single(await scope.ServiceProvider.GetRequiredService<ICampaignPerformanceReportService>().GetRowsAsync(null, null));

        Assert.Equal(("Spring", "Completed", 3, 2, 0, 1, 1, 50.0),
            (row.CampaignName, row.Status, row.TotalRecipients, row.SentCount, row.FailedCount, row.SuppressedCount, row.OpenedCount, row.OpenRatePercent));
        await CheckExportAsync(scope.ServiceProvider, host.Root, "Campaign Performance", [row], CampaignPerformanceExportColumns.All);
    }

    [Fact]
    public async Task Rep_productivity_counts_activities_by_type_per_rep_leaving_out_system_entries()
    {
        var (host, services, ids) = await StartAsync(new Business { BusinessName = "Alder Books" });
        using var _ = host;
        var crm = services.GetRequiredService<IBusinessCrmService>();
        await crm.RecordActivityAsync(ids[0], ActivityTypes.PhoneCall, "Call", "", "ana");
        await crm.RecordActivityAsync(ids[0], ActivityTypes.Email, "Mail", "", "ANA");
        await crm.RecordActivityAsync(ids[0], ActivityTypes.SiteVisit, "Visit", "", "ana");
        await crm.RecordActivityAsync(ids[0], ActivityTypes.Meeting, "Meet", "", "System");
        await crm.RecordActivityAsync(ids[0], "Profile", "Edited", "", "ana");
        await crm.RecordActivityAsync(ids[0], ActivityTypes.System, "Imported", "", "ana");

        var rows = await services.GetRequiredService<IRepProductivityReportService>().GetRowsAsync(null, null);

        Assert.Equal(
            [("ana", 1, 1, 0, 1, 3), ("System / Unattributed", 0, 0, 1, 0, 1)],
            rows.Select(r => (r.Rep, r.PhoneCallCount, r.EmailCount, r.MeetingCount, r.OtherCount, r.TotalCount)));
    }

    [Fact]
    public async Task Data_completeness_lists_businesses_missing_email_phone_or_website()
    {
        var (host, services, _) = await StartAsync(
            new Business { BusinessName = "Alder Books", Email = "a@alder.example", Phone = "555", Website = "alder.example" },
            new Business { BusinessName = "Birch Cafe", Email = "b@birch.example", Phone = "   " },
            new Business { BusinessName = "Cedar Florist", Phone = "555", Source = "Referral" });
        using var _h = host;
        var report = services.GetRequiredService<IDataCompletenessReportService>();

        var rows = await report.GetRowsAsync(null, null);

        Assert.Equal(
            [("Birch Cafe", "Phone, Website", 2, "Unattributed"), ("Cedar Florist", "Email, Website", 2, "Referral")],
            rows.Select(r => (r.BusinessName, r.MissingFieldsDisplay, r.MissingCount, r.Source)));
        Assert.Equal(3, await report.GetTotalBusinessCountAsync(null, null));
    }

    [Fact]
    public async Task Source_channel_splits_businesses_into_bulk_import_their_own_source_and_unattributed()
    {
        var (host, services, _) = await StartAsync();
        using var _h = host;
        var session = new ImportSession { Name = "Spring", SourceFile = "spring.csv" };
        await services.GetRequiredService<GARNODOR.Data.Repositories.IImportSessionRepository>().AddAsync(session);
        var businesses = services.GetRequiredService<IBusinessService>();
        await businesses.AddAsync(new Business { BusinessName = "A", ImportSessionId = session.Id, Email = "a@x.example", Phone = "1" });
        await businesses.AddAsync(new Business { BusinessName = "B", ImportSessionId = session.Id });
        await businesses.AddAsync(new Business { BusinessName = "C", Source = "Trade show", Email = "c@x.example" });
        await businesses.AddAsync(new Business { BusinessName = "D", Source = " " });

        var rows = await services.GetRequiredService<ISourceChannelReportService>().GetRowsAsync(null, null);

        Assert.Equal(
            [("Bulk Import", 2, 50.0, 50.0, 50.0, "spring.csv"), ("Trade show", 1, 25.0, 100.0, 0.0, ""), ("Unattributed", 1, 25.0, 0.0, 0.0, "")],
            rows.Select(r => (r.Channel, r.BusinessCount, r.PercentOfTotal, r.PercentWithEmail, r.PercentWithPhone, r.SourceDetail)));
    }

    [Fact]
    public async Task Follow_up_compliance_sorts_each_owners_follow_ups_into_on_time_late_and_overdue()
    {
        var (host, services, ids) = await StartAsync(new Business { BusinessName = "Alder Books" });
        using var _ = host;
        var crm = services.GetRequiredService<IBusinessCrmService>();
        var late = await crm.AddFollowUpAsync(ids[0], FollowUpTypes.Call, "Late", "", Now.AddDays(-2), "ana");
        var onTime = await crm.AddFollowUpAsync(ids[0], FollowUpTypes.Call, "On time", "", Now.AddDays(2), "ana");
        await crm.AddFollowUpAsync(ids[0], FollowUpTypes.Call, "Overdue", "", Now.AddDays(-1), " ana ");
        await crm.AddFollowUpAsync(ids[0], FollowUpTypes.Call, "Later", "", Now.AddDays(3), "");
        await crm.CompleteFollowUpAsync(late.Id);
        await crm.CompleteFollowUpAsync(onTime.Id);

        var rows = await services.GetRequiredService<IFollowUpComplianceReportService>().GetRowsAsync(null, null);

        Assert.Equal(
            [("ana", 3, 1, 1, 1, 0, 2, 33.3, 66.7, 66.7), ("Unassigned", 1, 0, 0, 0, 1, 0, 0.0, 0.0, 0.0)],
            rows.Select(r => (r.Owner, r.TotalDue, r.OnTimeCount, r.LateCount, r.StillOpenOverdueCount, r.StillOpenNotDueCount,
                r.OverdueCount, r.OnTimeRate, r.OverdueRate, r.CompletionRate)));
    }

    [Fact]
    public async Task Stale_businesses_are_those_idle_past_the_threshold_by_their_last_real_activity()
    {
        var created = Now.AddDays(-40.1);
        var (host, services, ids) = await StartAsync(
            new Business { BusinessName = "Dormant", CreatedAt = created },
            new Business { BusinessName = "Quiet", CreatedAt = created },
            new Business { BusinessName = "Busy", CreatedAt = created },
            new Business { BusinessName = "Archived", CreatedAt = created, CrmStatus = "Archived" });
        using var _ = host;
        var crm = services.GetRequiredService<IBusinessCrmService>();
        await crm.RecordActivityAsync(ids[0], "Profile", "Edited", "", "ana");
        await crm.CreateActivityAsync(new BusinessActivity { BusinessId = ids[1], Type = ActivityTypes.Email, Subject = "Hello", ActivityAt = Now.AddDays(-35.1) });
        await crm.RecordActivityAsync(ids[2], ActivityTypes.PhoneCall, "Call", "", "ana");

        var rows = await services.GetRequiredService<IStaleBusinessesReportService>().GetRowsAsync(null, null, 30);

        Assert.Equal("Dormant:40:Never,Quiet:35:Email", string.Join(",", rows.Select(r => $"{r.BusinessName}:{r.DaysSinceLastActivity}:{r.LastActivityType}")));
    }

    [Fact]
    public async Task Report_rows_export_to_csv_and_excel_with_each_reports_columns()
    {
        var (host, services, ids) = await StartAsync(new Business { BusinessName = "Alder Books" }, new Business { BusinessName = "Idle", CreatedAt = Now.AddDays(-60) });
        using var _ = host;
        await DealAsync(services, ids[0], "Won deal", OpportunityStages.Won, 500, "ana", Now);
        var crm = services.GetRequiredService<IBusinessCrmService>();
        await crm.AddFollowUpAsync(ids[0], FollowUpTypes.Call, "Call back", "", Now.AddDays(1), "ana");

        await CheckExportAsync(services, host.Root, "Pipeline Velocity", await services.GetRequiredService<IPipelineVelocityReportService>().GetRowsAsync(null, null), PipelineVelocityExportColumns.All);
        await CheckExportAsync(services, host.Root, "Sales Rep Performance", await services.GetRequiredService<ISalesRepPerformanceReportService>().GetRowsAsync(null, null), SalesRepPerformanceExportColumns.All);
        await CheckExportAsync(services, host.Root, "Won/Lost Monthly Trend", await services.GetRequiredService<IWonLostMonthlyTrendReportService>().GetRowsAsync(null, null), WonLostMonthlyTrendExportColumns.All);
        await CheckExportAsync(services, host.Root, "Rep Productivity", await services.GetRequiredService<IRepProductivityReportService>().GetRowsAsync(null, null), RepProductivityExportColumns.All);
        await CheckExportAsync(services, host.Root, "Data Completeness", await services.GetRequiredService<IDataCompletenessReportService>().GetRowsAsync(null, null), DataCompletenessExportColumns.All);
        await CheckExportAsync(services, host.Root, "Source & Channel Breakdown", await services.GetRequiredService<ISourceChannelReportService>().GetRowsAsync(null, null), SourceChannelExportColumns.All);
        await CheckExportAsync(services, host.Root, "Follow-up Compliance", await services.GetRequiredService<IFollowUpComplianceReportService>().GetRowsAsync(null, null), FollowUpComplianceExportColumns.All);
        await CheckExportAsync(services, host.Root, "Stale Businesses", await services.GetRequiredService<IStaleBusinessesReportService>().GetRowsAsync(null, null, 30), StaleBusinessesExportColumns.All);
    }

    [Theory]
    [InlineData(ScheduleFrequency.Disabled, 8, 1, null, "2026-03-02 09:00", false)]
    [InlineData(ScheduleFrequency.Daily, 8, 1, null, "2026-03-02 07:59", false)]
    [InlineData(ScheduleFrequency.Daily, 8, 1, null, "2026-03-02 08:00", true)]
    [InlineData(ScheduleFrequency.Daily, 8, 1, "2026-03-02 08:01", "2026-03-02 15:00", false)]  // already sent today
    [InlineData(ScheduleFrequency.Daily, 8, 1, "2026-03-02 07:00", "2026-03-02 15:00", true)]   // sent before today's time
    [InlineData(ScheduleFrequency.Weekly, 8, 1, null, "2026-03-03 09:00", false)]               // a Tuesday
    [InlineData(ScheduleFrequency.Monthly, 8, 31, null, "2026-02-28 09:00", true)]             // past the month's end: its last day
    public async Task A_saved_report_schedule_is_due_on_its_day_from_its_hour_once(
        ScheduleFrequency frequency, int hour, int dayOfMonth, string? lastRun, string now, bool expected)
    {
        using var host = new TestHost();
        var schedules = host.Services.GetRequiredService<IReportScheduleSettingsService>();
        var settings = new ReportScheduleSettings();
        var schedule = settings.GetOrCreate(ReportTypes.PipelineVelocity);
        (schedule.Frequency, schedule.HourOfDay, schedule.DayOfWeek, schedule.DayOfMonth) = (frequency, hour, DayOfWeek.Monday, dayOfMonth);
        schedule.LastRunAtLocal = lastRun is null ? null : DateTime.Parse(lastRun);
        await schedules.SaveAsync(settings);

        var loaded = (await schedules.LoadAsync()).GetOrCreate("pipelinevelocity");

        Assert.Equal(expected, ReportScheduleCalculator.IsDue(loaded, DateTime.Parse(now)));
    }
}
