/*
 * Builds the source-channel report. Businesses created in the range are loaded once, each is
 * assigned to exactly one channel, and each channel becomes a row with its count, share of the
 * total and email and phone coverage. Bulk-import rows also list the distinct source file names,
 * fetched in one repository call for all import sessions involved. Rows are returned largest
 * first, with ties ordered by channel name ignoring case.
 */
using GARNODOR.Core.Entities;
using GARNODOR.Core.Reporting;
using GARNODOR.Services.Businesses;

namespace GARNODOR.Services.Reporting;

public sealed class SourceChannelReportService : ISourceChannelReportService
{
    /// <summary>
    /// Shared by ResolveChannel and BuildSourceDetail; file names are filled in only for the group
    /// with exactly this key.
    /// </summary>
    private const string BulkImportChannel = "Bulk Import";

    private readonly IBusinessService businessService;
    private readonly GARNODOR.Data.Repositories.IImportSessionRepository importSessionRepository;

    public SourceChannelReportService(
        IBusinessService businessService,
        GARNODOR.Data.Repositories.IImportSessionRepository importSessionRepository)
    {
        this.businessService = businessService;
        this.importSessionRepository = importSessionRepository;
    }

    /// <summary>
    /// Groups the businesses created within the supplied local-date range by
    /// the channel they came from.
    /// Null on either bound means the side is unbounded.
    /// </summary>
    public async Task<IReadOnlyList<SourceChannelRow>> GetRowsAsync(
        DateTime? fromUtc, DateTime? toUtc, CancellationToken cancellationToken = default)
    {
        var businesses = (await businessService.GetAllAsync()).AsEnumerable();

        (fromUtc, toUtc) = ReportDateRange.ToUtcBounds(fromUtc, toUtc);
        // From is inclusive and to is exclusive, compared against CreatedAt after
        // ReportDateRange.ToUtcBounds has adjusted the bounds.
        if (fromUtc is { } from) businesses = businesses.Where(b => b.CreatedAt >= from);
        if (toUtc is { } to) businesses = businesses.Where(b => b.CreatedAt < to);

        // Materialised once so the filters run a single time and the same list feeds the session
        // lookup, the total and the grouping.
        var snapshot = businesses.ToList();
        cancellationToken.ThrowIfCancellationRequested();

        var importSessionIds = snapshot
            .Where(b => b.ImportSessionId is not null)
            .Select(b => b.ImportSessionId!.Value)
            .Distinct()
            .ToList();

        // Skips the repository call when no business in range came from an import.
        var sourceFilesById = importSessionIds.Count == 0
            ? new Dictionary<int, string>()
            : await importSessionRepository.GetSourceFilesByIdsAsync(importSessionIds);

        // Percentages are of the filtered total, so they sum to about 100, give or take rounding.
        var totalCount = snapshot.Count;

        return snapshot
            .GroupBy(ResolveChannel)
            .Select(group => BuildRow(group.Key, group.ToList(), totalCount, sourceFilesById))
            .OrderByDescending(r => r.BusinessCount)
            .ThenBy(r => r.Channel, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static SourceChannelRow BuildRow(
        string channel,
        List<Business> businesses,
        int totalCount,
        Dictionary<int, string> sourceFilesById)
    {
        var count = businesses.Count;
        var withEmail = businesses.Count(b => !string.IsNullOrWhiteSpace(b.Email));
        var withPhone = businesses.Count(b => !string.IsNullOrWhiteSpace(b.Phone));

        // Example: a channel with 8 of 40 businesses, 3 of them with an email, gives
        // PercentOfTotal 20.0 and PercentWithEmail 37.5.
        return new SourceChannelRow
        {
            Channel = channel,
            BusinessCount = count,
            PercentOfTotal = totalCount == 0 ? 0 : Math.Round(count / (double)totalCount * 100, 1),
            PercentWithEmail = count == 0 ? 0 : Math.Round(withEmail / (double)count * 100, 1),
            PercentWithPhone = count == 0 ? 0 : Math.Round(withPhone / (double)count * 100, 1),
            SourceDetail = BuildSourceDetail(channel, businesses, sourceFilesById)
        };
    }

    private static string BuildSourceDetail(
        string channel,
        List<Business> businesses,
        Dictionary<int, string> sourceFilesById)
    {
        if (!string.Equals(channel, BulkImportChannel, StringComparison.Ordinal))
            return "";

        // Sessions missing from the lookup yield an empty name and are dropped. Duplicates are
        // merged ignoring case, keeping the first spelling: b.csv, A.csv, a.csv becomes "A.csv,
        // b.csv".
        var fileNames = businesses
            .Where(b => b.ImportSessionId is not null)
            .Select(b => sourceFilesById.GetValueOrDefault(b.ImportSessionId!.Value, ""))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return string.Join(", ", fileNames);
    }

    /// <summary>
    /// An import session wins over any Source value. Otherwise the trimmed Source is the key, so "
    /// Web" and "Web" share a row while "web" gets its own, and a blank Source falls to
    /// Unattributed.
    /// </summary>
    private static string ResolveChannel(Business business)
    {
        if (business.ImportSessionId is not null)
            return BulkImportChannel;

        if (!string.IsNullOrEmpty(business.Source?.Trim()))
            return business.Source!.Trim();

        return "Unattributed";
    }
}
