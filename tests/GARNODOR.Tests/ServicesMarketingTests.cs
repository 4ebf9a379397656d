using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;
using GARNODOR.Core.Segmentation;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.Export;
using GARNODOR.Services.Marketing;
using GARNODOR.Services.Marketing.DirectMail;
using GARNODOR.Services.Opportunities;
using GARNODOR.Services.Segmentation;
using GARNODOR.Services.Settings;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GARNODOR.Tests;

public class ServicesMarketingTests
{
    private static async Task<(TestHost Host, IServiceScope Scope, List<Business> Businesses)> StartAsync(params Business[] businesses)
    {
        var host = new TestHost();
        await host.InitializeDatabaseAsync();
        var scope = host.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IBusinessService>();
        foreach (var business in businesses)
            await service.AddAsync(business);
        return (host, scope, businesses.ToList());
    }

    [Fact]
    public async Task A_saved_smart_list_runs_its_criteria_and_records_the_result_count()
    {
        var (host, scope, _) = await StartAsync(
            new Business { BusinessName = "North Cafe", City = "Toronto", Email = "n@cafe.example" },
            new Business { BusinessName = "South Cafe", City = "Toronto" },
            new Business { BusinessName = "West Cafe", City = "Vancouver", Email = "w@cafe.example", Status = "Inactive" });
        using var _h = host;
        var smartLists = scope.ServiceProvider.GetRequiredService<ISmartListService>();
        Assert.Equal(2, (await smartLists.PreviewAsync(new SmartListCriteria { Status = "active" })).Count);

        var saved = await smartLists.SaveAsync(new SmartList { Name = "Toronto with email" }, new SmartListCriteria { City = "toronto", HasEmail = true });
        var run = await smartLists.ExecuteAsync(Assert.Single(await smartLists.GetAllAsync()));

        Assert.Equal("North Cafe", Assert.Single(run.Businesses).BusinessName);
        Assert.Equal(1, Assert.Single(await smartLists.GetAllAsync()).LastResultCount);
        Assert.Equal("toronto", smartLists.DeserializeCriteria(saved.FilterJson).City);
        Assert.Equal("", smartLists.DeserializeCriteria("not json").City);
    }

    [Fact]
    public async Task Smart_list_results_stop_at_the_preferences_limit_and_load_more_pages_on()
    {
        var (host, scope, _) = await StartAsync(
            new Business { BusinessName = "Cafe One", City = "Toronto" },
            new Business { BusinessName = "Cafe Two", City = "Toronto" });
        using var _h = host;
        var preferences = host.Services.GetRequiredService<IUserPreferencesService>();
        var settings = await preferences.LoadAsync();
        settings.MaxSmartListResults = 1;
        await preferences.SaveAsync(settings);
        var smartLists = scope.ServiceProvider.GetRequiredService<ISmartListService>();

        var criteria = new SmartListCriteria { City = "Toronto" };
        var first = await smartLists.PreviewAsync(criteria);
        var more = await smartLists.LoadMoreAsync(criteria, first.Count);

        Assert.Equal((1, 1, 2), (first.Count, criteria.MaxResults, await smartLists.CountMatchingAsync(criteria)));
        Assert.NotEqual(first[0].Id, Assert.Single(more).Id);
    }

    [Fact]
    public async Task A_segment_runs_its_rule_groups_over_fields_and_open_pipeline_value()
    {
        var (host, scope, businesses) = await StartAsync(
            new Business { BusinessName = "Lake Marina", Province = "ON", City = "Kingston" },
            new Business { BusinessName = "River Marina", Province = "ON", City = "Ottawa" },
            new Business { BusinessName = "Bay Marina", Province = "NS", City = "Halifax" });
        using var _h = host;
        await scope.ServiceProvider.GetRequiredService<IOpportunityService>()
            .SaveAsync(new Opportunity { BusinessId = businesses[1].Id, Name = "Dock rental", Stage = "Proposal", EstimatedValue = 900 });
        var segments = scope.ServiceProvider.GetRequiredService<ISegmentationService>();
        var criteria = new SegmentCriteria
        {
            Groups =
            {
                new SegmentGroup
                {
                    LogicalOperator = SegmentLogicalOperator.And,
                    Rules =
                    {
                        new SegmentRule { Field = "Province", Operator = SegmentOperator.Equals, Value = "on" },
                        new SegmentRule { Field = "EstimatedOpportunityValue", Operator = SegmentOperator.GreaterThan, Value = "500" },
                    }
                }
            }
        };

        var definition = await segments.SaveAsync(new SegmentDefinition { Name = "Ontario pipeline" }, criteria);
        var result = await segments.ExecuteAsync(segments.DeserializeCriteria(definition.CriteriaJson));

        Assert.Equal("River Marina", Assert.Single(result.Businesses).BusinessName);
        Assert.All(segments.GetFields(), field => Assert.NotEmpty(segments.GetOperators(field.Key)));
    }

    [Fact]
    public async Task Segment_rules_with_unreadable_or_reversed_values_are_refused()
    {
        using var host = new TestHost();
        using var scope = host.Services.CreateScope();
        var segments = scope.ServiceProvider.GetRequiredService<ISegmentationService>();
        SegmentCriteria Rule(string field, SegmentOperator op, string value, string second = "") =>
            new() { Groups = { new SegmentGroup { Rules = { new SegmentRule { Field = field, Operator = op, Value = value, SecondaryValue = second } } } } };

        Assert.Empty(segments.Validate(Rule("CreatedAt", SegmentOperator.Between, "2026-01-01", "2026-12-31")));
        Assert.Single(segments.Validate(Rule("CreatedAt", SegmentOperator.Between, "2026-12-31", "2026-01-01")));
        Assert.Single(segments.Validate(Rule("ManualEstimate", SegmentOperator.GreaterThan, "$5,000")));
        Assert.Single(segments.Validate(Rule("City", SegmentOperator.GreaterThan, "Ottawa")));
        Assert.Single(segments.Validate(Rule("Shoe size", SegmentOperator.Equals, "9")));
        await Assert.ThrowsAsync<InvalidOperationException>(() => segments.ExecuteAsync(new SegmentCriteria()));
    }

    [Fact]
    public async Task Direct_mail_prepares_mailable_recipients_and_exports_the_mailing_list()
    {
        var (host, scope, businesses) = await StartAsync(
            new Business { BusinessName = "Elm Dental", Address = "1 Elm St", City = "Guelph", Province = "ON", PostalCode = "N1H 1A1" },
            new Business { BusinessName = "Elm Dental Annex", Address = "1 elm st", City = "Guelph", Province = "ON", PostalCode = "N1H1A1" },
            new Business { BusinessName = "Ash Optics", Address = "2 Ash Rd", City = "Guelph", Province = "ON" },
            new Business { BusinessName = "Fir Vet", City = "Guelph", Province = "ON", PostalCode = "N1H 2B2" });
        using var _h = host;
        var directMail = scope.ServiceProvider.GetRequiredService<IDirectMailService>();

        var prepared = await directMail.PrepareRecipientsAsync(businesses, includeAlreadyMailed: false);
        Assert.Equal("Elm Dental", Assert.Single(prepared.Mailable).BusinessName);
        Assert.Equal((1, 1, 1), (prepared.MissingAddressCount, prepared.MissingPostalCodeCount, prepared.DuplicateAddressCount));

        var campaign = await directMail.CreateCampaignAsync("Spring mailer", "Avery 5160", prepared, "ana");
        var file = Path.Combine(host.Root, "mailing.csv");
        await directMail.GenerateExportAsync(campaign.Id, file, ExportFormat.Csv, false, null, "ana");

        var text = await File.ReadAllTextAsync(file);
        Assert.Contains("\nElm Dental,1 Elm St,Guelph,ON,N1H 1A1,", text);
        Assert.DoesNotContain("Annex", text);
        var saved = await directMail.GetCampaignByIdAsync(campaign.Id);
        Assert.Equal((DirectMailCampaignStatus.Completed, 1, 3), (saved!.Status, saved.ExportedCount, saved.SkippedCount));
        Assert.Equal(DirectMailRecipientStatus.Exported, Assert.Single(await directMail.GetRecipientsAsync(campaign.Id)).Status);
        Assert.True(await directMail.CampaignNameExistsAsync("spring mailer "));

        var again = await directMail.PrepareRecipientsAsync(businesses, includeAlreadyMailed: false);
        Assert.Equal((0, 1), (again.Mailable.Count, again.AlreadyMailedThisRunCount));
    }
}
