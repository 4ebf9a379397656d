/*
 * Lists businesses with no meaningful CRM activity for at least a threshold number of days.
 * Businesses are filtered by creation date, and every activity is fetched once and reduced to the
 * latest qualifying one per business. A business with no such activity is aged from its creation
 * time. Businesses in excluded CRM statuses drop out entirely, and results are sorted most idle
 * first, then by name.
 */
using GARNODOR.Core.Crm;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Reporting;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.Crm;

namespace GARNODOR.Services.Reporting;

public sealed class StaleBusinessesReportService : IStaleBusinessesReportService
{
    public const int DefaultStaleAfterDays = 30;

    /// <summary>
    /// Businesses in these statuses are never reported, however long they have been idle; matching
    /// ignores case.
    /// </summary>
    private static readonly HashSet<string> ExcludedCrmStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Not Interested",
        "Archived"
    };

    /// <summary>
    /// Activities of these types don't count as contact, so an import or profile entry doesn't
    /// reset the idle clock.
    /// </summary>
    private static readonly HashSet<string> ExcludedActivityTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Profile",
        "Import",
        "System"
    };

    private readonly IBusinessService businessService;
    private readonly IBusinessCrmService crmService;

    public StaleBusinessesReportService(IBusinessService businessService, IBusinessCrmService crmService)
    {
        this.businessService = businessService;
        this.crmService = crmService;
    }

    public async Task<IReadOnlyList<StaleBusinessesRow>> GetRowsAsync(
        DateTime? fromUtc, DateTime? toUtc, int staleAfterDays, CancellationToken cancellationToken = default)
    {
        // A threshold of zero or below becomes one day.
        var safeThresholdDays = Math.Max(1, staleAfterDays);
        var businesses = await GetFilteredBusinessesAsync(fromUtc, toUtc, cancellationToken);
        var activities = await crmService.SearchActivitiesAsync(new ActivityQuery { Take = int.MaxValue }, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        var lastActivityByBusiness = new Dictionary<int, BusinessActivity>();
        // Keeps the latest activity per business; when timestamps are equal, the first one seen
        // stays.
        foreach (var activity in activities)
        {
            if (ExcludedActivityTypes.Contains(activity.Type))
                continue;
            if (!lastActivityByBusiness.TryGetValue(activity.BusinessId, out var current) ||
                activity.ActivityAt > current.ActivityAt)
                lastActivityByBusiness[activity.BusinessId] = activity;
        }

        var now = DateTime.UtcNow;
        var threshold = now.AddDays(-safeThresholdDays);
        var rows = new List<StaleBusinessesRow>();

        foreach (var business in businesses)
        {
            if (ExcludedCrmStatuses.Contains(business.CrmStatus))
                continue;

            lastActivityByBusiness.TryGetValue(business.Id, out var lastActivity);
            var lastActivityAt = lastActivity?.ActivityAt ?? business.CreatedAt;

            // Stale means the last activity is at or before now minus the threshold. Example with
            // 30 days: a business whose last activity was 31 days ago is listed with 31 days idle,
            // while one at 29 days is skipped.
            if (lastActivityAt > threshold)
                continue;

            // DaysSinceLastActivity truncates to whole days. When only CreatedAt was used,
            // LastActivityAt stays null and the type is "Never".
            rows.Add(new StaleBusinessesRow
            {
                BusinessId = business.Id,
                BusinessName = business.BusinessName,
                City = business.City,
                Province = business.Province,
                Source = string.IsNullOrWhiteSpace(business.Source) ? "Unattributed" : business.Source,
                CrmStatus = business.CrmStatus,
                LastActivityAt = lastActivity?.ActivityAt,
                LastActivityType = lastActivity?.Type ?? "Never",
                DaysSinceLastActivity = (int)(now - lastActivityAt).TotalDays,
                CreatedAt = business.CreatedAt
            });
        }

        return rows
            .OrderByDescending(r => r.DaysSinceLastActivity)
            .ThenBy(r => r.BusinessName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Applies the same CreatedAt filter as the source-channel report, from inclusive and to
    /// exclusive, and materialises the result to a list.
    /// </summary>
    private async Task<List<Business>> GetFilteredBusinessesAsync(
        DateTime? fromUtc, DateTime? toUtc, CancellationToken cancellationToken)
    {
        var businesses = (await businessService.GetAllAsync()).AsEnumerable();
        (fromUtc, toUtc) = ReportDateRange.ToUtcBounds(fromUtc, toUtc);
        if (fromUtc is { } from) businesses = businesses.Where(b => b.CreatedAt >= from);
        if (toUtc is { } to) businesses = businesses.Where(b => b.CreatedAt < to);
        cancellationToken.ThrowIfCancellationRequested();
        return businesses.ToList();
    }
}
