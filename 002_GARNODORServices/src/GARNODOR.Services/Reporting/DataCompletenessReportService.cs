using GARNODOR.Core.Entities;
using GARNODOR.Core.Reporting;
using GARNODOR.Services.Businesses;

namespace GARNODOR.Services.Reporting;

/// <summary>
/// Builds the Data Completeness report — one <see cref="DataCompletenessRow" /> per business that is
/// missing at least one of email / phone / website.
/// </summary>
/// <remarks>
/// All businesses are loaded, the optional created-date range is applied as a half-open [fromUtc, toUtc)
/// window, and rows with every field present are dropped. A field counts as missing when it is null or blank.
/// </remarks>
public sealed class DataCompletenessReportService : IDataCompletenessReportService
{
    private readonly IBusinessService businessService;

    /// <summary>Creates the report service.</summary>
    public DataCompletenessReportService(IBusinessService businessService)
    {
        this.businessService = businessService;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DataCompletenessRow>> GetRowsAsync(
        DateTime? fromUtc, DateTime? toUtc, CancellationToken cancellationToken = default)
    {
        // This is the same filtered set that GetTotalBusinessCountAsync counts. BuildRow returns
        // null for a complete record, and OfType in the query below drops those nulls, so no row
        // has MissingCount 0.
        IEnumerable<Business> businesses = await this.GetFilteredBusinessesAsync(fromUtc, toUtc, cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();

        // Biggest gap first, A-Z within a tier
        return businesses.Select(BuildRow).OfType<DataCompletenessRow>()
            .OrderByDescending(r => r.MissingCount)
            .ThenBy(r => r.BusinessName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <inheritdoc />
    public async Task<int> GetTotalBusinessCountAsync(
        DateTime? fromUtc, DateTime? toUtc, CancellationToken cancellationToken = default)
    {
        // Over the SAME business set as GetRowsAsync, so "incomplete ÷ total" agrees
        IReadOnlyList<Business> businesses = await this.GetFilteredBusinessesAsync(fromUtc, toUtc, cancellationToken);
        return businesses.Count;
    }

    /// <summary>
    /// Loads all businesses and applies the half-open created-date filter — each half independently.
    /// Complete records are dropped later, per row in <see cref="BuildRow" />.
    /// </summary>
    private async Task<List<Business>> GetFilteredBusinessesAsync(
        DateTime? fromUtc, DateTime? toUtc, CancellationToken cancellationToken)
    {
        // Every business is loaded, and the date filtering happens in memory.
        IEnumerable<Business> businesses = await this.businessService.GetAllAsync();
        (fromUtc, toUtc) = ReportDateRange.ToUtcBounds(fromUtc, toUtc);

        if (fromUtc.HasValue)
        {
            DateTime from = fromUtc.Value;
            // A null bound leaves that side of the range open. Each bound is applied on its own.
            businesses = businesses.Where(b => b.CreatedAt >= from);
        }
        if (toUtc.HasValue)
        {
            DateTime to = toUtc.Value;
            // The upper bound is exclusive, so a business created exactly at toUtc falls into the
            // next range.
            businesses = businesses.Where(b => b.CreatedAt < to);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // This materializes the deferred Where chain once, so callers get a fixed list and a plain
        // Count.
        return businesses.ToList();
    }

    /// <summary>
    /// Builds one display row from a business, or <c>null</c> when every field is present. A missing value
    /// is one that is NULL OR BLANK, and <c>MissingCount</c> is the number of missing fields.
    /// </summary>
    /// <remarks>
    /// A stored value can be a whitespace-only string such as <c>"   "</c>, so missing-ness uses
    /// <see cref="string.IsNullOrWhiteSpace" /> rather than a raw null check. The displayed values stay RAW
    /// (not trimmed).
    /// </remarks>
    private static DataCompletenessRow BuildRow(Business business)
    {
        // A whitespace-only value such as "   " counts as missing, the same as null.
        bool missingEmail = string.IsNullOrWhiteSpace(business.Email);
        bool missingPhone = string.IsNullOrWhiteSpace(business.Phone);
        bool missingWebsite = string.IsNullOrWhiteSpace(business.Website);

        // A complete record yields null instead of a row.
        if (!missingEmail && !missingPhone && !missingWebsite)
        {
            return null;
        }

        // The add order fixes the display order as Email, Phone, Website. With email and website
        // missing, this gives "Email, Website" and MissingCount 2, so the count is always 1 to 3.
        var missingFields = new List<string>();
        if (missingEmail)
        {
            missingFields.Add("Email");
        }
        if (missingPhone)
        {
            missingFields.Add("Phone");
        }
        if (missingWebsite)
        {
            missingFields.Add("Website");
        }

        return new DataCompletenessRow
        {
            BusinessId = business.Id,
            BusinessName = business.BusinessName,
            City = business.City,
            Province = business.Province,
            Source = string.IsNullOrWhiteSpace(business.Source) ? "Unattributed" : business.Source,
            MissingEmail = missingEmail,
            MissingPhone = missingPhone,
            MissingWebsite = missingWebsite,
            MissingCount = missingFields.Count,
            MissingFieldsDisplay = string.Join(", ", missingFields),
            CreatedAt = business.CreatedAt
        };
    }
}
