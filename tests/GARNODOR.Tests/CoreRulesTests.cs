using GARNODOR.Core.Businesses;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;
using GARNODOR.Core.Reporting;
using GARNODOR.Core.Search;
using GARNODOR.Core.Updates;
using Xunit;

namespace GARNODOR.Tests;

/// <summary>The Core rules that reminders, segments, reports, mailings, search and imports rest on.</summary>
public class CoreRulesTests
{
    [Fact]
    public void Key_date_next_occurrence_rolls_yearly_dates_and_drops_passed_single_dates()
    {
        var today = new DateTime(2027, 6, 15);

        Assert.Equal(new DateTime(2028, 3, 5), KeyDateLabels.NextOccurrence(new DateTime(1980, 3, 5), true, today));
        Assert.Equal(new DateTime(2027, 6, 15), KeyDateLabels.NextOccurrence(new DateTime(1980, 6, 15), true, today));
        Assert.Equal(new DateTime(2028, 2, 29), KeyDateLabels.NextOccurrence(new DateTime(2000, 2, 29), true, today));
        Assert.Equal(new DateTime(2027, 2, 28), KeyDateLabels.NextOccurrence(new DateTime(2000, 2, 29), true, new DateTime(2027, 1, 1)));
        Assert.Null(KeyDateLabels.NextOccurrence(new DateTime(2027, 6, 14), false, today));
        Assert.Equal(new DateTime(2029, 1, 2), KeyDateLabels.NextOccurrence(new DateTime(2029, 1, 2), true, today));
    }

    [Fact]
    public void Key_date_parts_that_make_no_date_are_refused()
    {
        Assert.Null(KeyDateLabels.BuildYearlyDate(2, 29, "2027", out var leapError));
        Assert.NotNull(leapError);
        Assert.Null(KeyDateLabels.BuildYearlyDate(4, 31, "", out _));
        Assert.Null(KeyDateLabels.BuildYearlyDate(1, 1, "19x", out var yearError));
        Assert.NotNull(yearError);
        Assert.True(KeyDateLabels.TryParseDate(" 1980-03-05 ", out var parsed));
        Assert.Equal(new DateTime(1980, 3, 5), parsed);
        Assert.False(KeyDateLabels.TryParseDate("next week", out _));
    }

    [Fact]
    public void Update_notice_shows_important_releases_even_when_notices_are_off()
    {
        Assert.True(UpdateNoticeRules.Decide(true, true, false, false, true).ShowRelease);
        Assert.False(UpdateNoticeRules.Decide(true, false, false, false, true).IsVisible);
        Assert.False(UpdateNoticeRules.Decide(false, false, true, true, false).IsVisible);
    }

    [Fact]
    public void Report_presets_resolve_from_the_start_of_the_period()
    {
        var today = new DateTime(2027, 11, 15);

        Assert.Equal((new DateTime(2027, 10, 1), today), ReportDateRangePresets.Resolve("This Quarter", today));
        Assert.Equal((new DateTime(2027, 1, 1), today), ReportDateRangePresets.Resolve("This Year", today));
        Assert.Equal((null, null), ReportDateRangePresets.Resolve("Someday", today));
    }

    [Fact]
    public void Address_block_prefers_the_full_address_and_drops_blank_parts()
    {
        var business = new Business
        {
            BusinessName = " Acme ", Address = "1 Main St, Unit 2", Street = "1 Main St",
            City = "Toronto", Province = "ON", PostalCode = "", Country = "Canada"
        };

        Assert.Equal("Acme\n1 Main St, Unit 2\nToronto,  ON\nCanada", AddressBlockFormatter.Format(business));

        business.Address = null;
        business.City = "";
        business.Country = "";
        Assert.Equal("Acme\n1 Main St\nON", AddressBlockFormatter.Format(business));
    }

    [Fact]
    public void Merge_fields_name_a_person_by_their_own_name_and_a_business_by_its_contact()
    {
        var person = new Business { RecordType = RecordTypes.Person, BusinessName = "Doe, Jane" };
        var business = new Business { BusinessName = "Acme", ContactPerson = "" };

        Assert.Equal("Hi Jane Doe", MergeFields.Render("Hi {{firstname}} {{LastName}}", person));
        Assert.Equal("Hi there, Acme", MergeFields.Render("Hi {{FirstName}}, {{BusinessName}}", business));
    }

    [Fact]
    public void Search_normalization_folds_case_accents_spacing_and_web_addresses()
    {
        var service = new SearchNormalizationService();

        Assert.Equal("cafe ltd", service.Normalize("  Café   Limited "));
        Assert.Equal("example.com", service.NormalizeWebsite("https://www.Example.com/"));
        Assert.Equal("5550102000", service.NormalizePhone("(555) 010-2000"));
    }

    [Fact]
    public void Duplicate_keys_match_the_same_contact_written_differently()
    {
        var a = new Business { BusinessName = "Acme Inc.", Phone = "+1 (555) 010-2000", Website = "https://www.acme.ca/about" };
        var b = new Business { BusinessName = "ACME", Phone = "555.010.2000", Website = "acme.ca" };

        Assert.Equal(DuplicateKeys.KeyFor(DuplicateKeys.Name, a), DuplicateKeys.KeyFor(DuplicateKeys.Name, b));
        Assert.Equal(DuplicateKeys.KeyFor(DuplicateKeys.Phone, a), DuplicateKeys.KeyFor(DuplicateKeys.Phone, b));
        Assert.Equal(DuplicateKeys.KeyFor(DuplicateKeys.Website, a), DuplicateKeys.KeyFor(DuplicateKeys.Website, b));
        Assert.Null(DuplicateKeys.KeyFor(DuplicateKeys.Phone, new Business { Phone = "12345" }));
    }
}
