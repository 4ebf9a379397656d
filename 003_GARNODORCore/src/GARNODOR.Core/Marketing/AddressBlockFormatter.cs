using System.Linq;
using GARNODOR.Core.Entities;

namespace GARNODOR.Core.Marketing;

/// <summary>
/// Builds a postal address block from the structured Business address fields. Pure formatting:
/// no I/O. Empty segments (for example a missing postal code) are dropped cleanly.
/// </summary>
public static class AddressBlockFormatter
{
    /// <summary>
    /// Formats a block of distinct lines: business name, street, city/province/postal, country.
    /// </summary>
    public static string Format(Business business)
    {
        // Address wins whenever it has any non-blank text; Street is only the fallback, and both
        // are trimmed.
        return Format(
            business.BusinessName,
            FirstNonBlank(business.Address, business.Street),
            business.City,
            business.Province,
            business.PostalCode,
            business.Country);
    }

    /// <summary>
    /// Formats a block from a frozen direct mail recipient snapshot.
    /// </summary>
    public static string Format(DirectMailCampaignRecipient recipient)
    {
        return Format(
            recipient.BusinessName,
            recipient.AddressLine,
            recipient.City,
            recipient.Province,
            recipient.PostalCode,
            recipient.Country);
    }

    /// <summary>
    /// Both overloads share this, so a live business and a frozen recipient snapshot print the same
    /// way.
    /// </summary>
    private static string Format(
        string? businessName,
        string? addressLine,
        string? city,
        string? province,
        string? postalCode,
        string? country)
    {
        var lines = new List<string>();

        if (!string.IsNullOrWhiteSpace(businessName))
        {
            lines.Add(businessName.Trim());
        }

        if (!string.IsNullOrWhiteSpace(addressLine))
        {
            lines.Add(addressLine.Trim());
        }

        // City carries its own comma and parts are joined by two spaces, so "Toronto", "ON", "M5V
        // 1A1" gives "Toronto,  ON  M5V 1A1"; a blank part drops out along with its separator.
        var cityLine = string.Join("  ", new[]
        {
            string.IsNullOrWhiteSpace(city) ? "" : city.Trim() + ",",
            (province ?? "").Trim(),
            (postalCode ?? "").Trim()
        }.Where(part => !string.IsNullOrWhiteSpace(part)));

        if (!string.IsNullOrWhiteSpace(cityLine))
        {
            lines.Add(cityLine);
        }

        if (!string.IsNullOrWhiteSpace(country))
        {
            lines.Add(country.Trim());
        }

        // Lines are joined with a bare \n on every platform; an all-blank input yields an empty
        // string.
        return string.Join("\n", lines);
    }

    private static string FirstNonBlank(string? a, string? b)
    {
        return string.IsNullOrWhiteSpace(a) ? (b ?? "").Trim() : a.Trim();
    }
}
