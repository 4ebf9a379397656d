/*
 * Stores saved Smart List definitions and runs their filter criteria against the Businesses table
 * through EF Core. Reads use AsNoTracking, and writes load a tracked row, change it, then call
 * SaveChangesAsync. ExecuteAsync and CountAsync both start from BuildQuery, so a page of results
 * and the total count use the same AND-combined filters. ApplyContains and BuildContains turn a
 * column selector into a case-insensitive substring predicate that stays an expression tree EF can
 * translate.
 */
using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;
using Microsoft.EntityFrameworkCore;

namespace GARNODOR.Data.Repositories;

public class SmartListRepository : ISmartListRepository
{
    private readonly AppDbContext db;

    public SmartListRepository(AppDbContext db)
    {
        this.db = db;
    }

    public Task<List<SmartList>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // Descending on the bool puts pinned lists first, and each group is then sorted by name.
        return db.SmartLists
            .AsNoTracking()
            .OrderByDescending(x => x.IsPinned)
            .ThenBy(x => x.Name)
            .ToListAsync(cancellationToken);
    }

    public Task<SmartList?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        return db.SmartLists
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public async Task<SmartList> SaveAsync(SmartList smartList, CancellationToken cancellationToken = default)
    {
        // An Id of 0 marks a new list, and both timestamps get the current UTC time before it is
        // added.
        if (smartList.Id == 0)
        {
            smartList.CreatedAt = DateTime.UtcNow;
            smartList.UpdatedAt = DateTime.UtcNow;

            db.SmartLists.Add(smartList);
        }
        else
        {
            // FirstAsync throws if no row has this Id, so saving a list whose row was deleted
            // fails rather than inserting it again. Only the five fields below are copied, so
            // CreatedAt and the run statistics on the passed object are ignored.
            var tracked = await db.SmartLists
                .FirstAsync(x => x.Id == smartList.Id, cancellationToken);

            tracked.Name = smartList.Name;
            tracked.Description = smartList.Description;
            tracked.FilterJson = smartList.FilterJson;
            tracked.IsPinned = smartList.IsPinned;
            tracked.UpdatedAt = DateTime.UtcNow;

            // The caller receives the tracked entity, not the object it passed in.
            smartList = tracked;
        }

        await db.SaveChangesAsync(cancellationToken);

        return smartList;
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        // An unknown id is a no-op rather than an error.
        var tracked = await db.SmartLists
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

        if (tracked is null)
        {
            return;
        }

        db.SmartLists.Remove(tracked);
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<List<Business>> ExecuteAsync(
        SmartListCriteria criteria,
        int skip = 0,
        CancellationToken cancellationToken = default)
    {
        var query = BuildQuery(criteria);

        // MaxResults is clamped to 1..25000, so 0 becomes 1 and 100000 becomes 25000.
        var take = Math.Clamp(criteria.MaxResults, 1, 25000);

        // The final ThenBy on Id gives rows a fixed order even when CreatedAt and name tie, so
        // consecutive skip values page without overlaps or gaps. A negative skip is treated as 0.
        return await query
            .OrderByDescending(x => x.CreatedAt)
            .ThenBy(x => x.BusinessName)
            .ThenBy(x => x.Id)
            .Skip(Math.Max(0, skip))
            .Take(take)
            .ToListAsync(cancellationToken);
    }

    public Task<int> CountAsync(
        SmartListCriteria criteria,
        CancellationToken cancellationToken = default)
    {
        // The count ignores MaxResults and skip and returns every matching row.
        var query = BuildQuery(criteria);

        return query.CountAsync(cancellationToken);
    }

    private IQueryable<Business> BuildQuery(SmartListCriteria criteria)
    {
        var query = db.Businesses
            .AsNoTracking()
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(criteria.SearchText))
        {
            // The search text is trimmed and lowercased, and a business matches if any one of six
            // columns contains it.
            var value = criteria.SearchText.Trim().ToLower();

            query = query.Where(x =>
                x.BusinessName.ToLower().Contains(value) ||
                x.Phone.ToLower().Contains(value) ||
                x.Email.ToLower().Contains(value) ||
                x.Website.ToLower().Contains(value) ||
                x.Category.ToLower().Contains(value) ||
                x.Industry.ToLower().Contains(value));
        }


        if (!string.IsNullOrWhiteSpace(criteria.RecordType))
        {
            // The record type filter is an exact match on the normalized value, not a substring
            // match.
            var recordType = RecordTypes.Normalize(criteria.RecordType);

            query = query.Where(x => x.RecordType == recordType);
        }

        query = ApplyContains(query, criteria.Province, x => x.Province);
        query = ApplyContains(query, criteria.City, x => x.City);
        // Spaces are removed on both sides. The criterion "a1b 2" becomes "a1b2", and the stored
        // "A1B 2C3" becomes "a1b2c3", which contains it.
        query = ApplyContains(query, NormalizePostal(criteria.PostalCode), x => x.PostalCode.Replace(" ", ""));
        query = ApplyContains(query, criteria.Category, x => x.Category);
        query = ApplyContains(query, criteria.Industry, x => x.Industry);

        // Status is picked from a fixed list: "Active" must not also find "Inactive".
        if (!string.IsNullOrWhiteSpace(criteria.Status))
        {
            var status = criteria.Status.Trim().ToLower();

            query = query.Where(x => x.Status.ToLower() == status);
        }

        query = ApplyContains(query, criteria.CrmStatus, x => x.CrmStatus);
        query = ApplyContains(query, criteria.Country, x => x.Country);
        query = ApplyContains(query, criteria.ContactPerson, x => x.ContactPerson);
        query = ApplyContains(query, criteria.MobileNo, x => x.MobileNo);
        query = ApplyContains(query, criteria.FaxNo, x => x.FaxNo);
        query = ApplyContains(query, criteria.Other1, x => x.Other1);
        query = ApplyContains(query, criteria.Other2, x => x.Other2);
        query = ApplyContains(query, criteria.Other3, x => x.Other3);
        query = ApplyContains(query, criteria.YouTube, x => x.YouTube);
        query = ApplyContains(query, criteria.Facebook, x => x.Facebook);
        query = ApplyContains(query, criteria.WhatsApp, x => x.WhatsApp);
        query = ApplyContains(query, criteria.Instagram, x => x.Instagram);
        query = ApplyContains(query, criteria.XTwitter, x => x.XTwitter);
        query = ApplyContains(query, criteria.LinkedIn, x => x.LinkedIn);
        query = ApplyContains(query, criteria.TikTok, x => x.TikTok);
        query = ApplyContains(query, criteria.WeChat, x => x.WeChat);
        query = ApplyContains(query, criteria.Threads, x => x.Threads);

        if (criteria.HasWebsite.HasValue)
        {
            // A null flag adds no filter. True keeps rows whose value is not the empty string, and
            // false keeps only empty ones.
            query = criteria.HasWebsite.Value
                ? query.Where(x => x.Website != "")
                : query.Where(x => x.Website == "");
        }

        if (criteria.HasEmail.HasValue)
        {
            query = criteria.HasEmail.Value
                ? query.Where(x => x.Email != "")
                : query.Where(x => x.Email == "");
        }

        if (criteria.HasPhone.HasValue)
        {
            query = criteria.HasPhone.Value
                ? query.Where(x => x.Phone != "")
                : query.Where(x => x.Phone == "");
        }

        if (criteria.MinimumOpportunityValue.HasValue)
        {
            // Opportunity values are compared as double, so allow half a cent
            // of tolerance below the requested minimum.
            const double floatTolerance = 0.005d;
            // A minimum of 100 becomes 99.995. A business with no open opportunities sums to null
            // and then 0, so a minimum of 0 still matches it.
            var minimum = (double) criteria.MinimumOpportunityValue.Value - floatTolerance;
            query = query.Where(x => (db.Opportunities
                .Where(o => o.BusinessId == x.Id && o.Status == "Open")
                .Sum(o => (double?) ((double) o.EstimatedValue)) ?? 0) >= minimum);
        }

        if (criteria.CreatedFrom.HasValue)
        {
            // The time of day is dropped, so a CreatedFrom of 14:30 includes everything from
            // midnight of that day.
            var from = criteria.CreatedFrom.Value.Date;

            query = query.Where(x => x.CreatedAt >= from);
        }

        if (criteria.CreatedTo.HasValue)
        {
            // CreatedTo is an inclusive date: compare against the start of
            // the following day so later records on that day are included.
            var exclusiveEnd = criteria.CreatedTo.Value.Date.AddDays(1);

            query = query.Where(x => x.CreatedAt < exclusiveEnd);
        }

        return query;
    }

    public async Task UpdateRunStatisticsAsync(
        int id,
        int resultCount,
        DateTime runAtUtc,
        CancellationToken cancellationToken = default)
    {
        // A missing list is skipped silently. Otherwise the last count, run time and UpdatedAt are
        // written in one save.
        var tracked = await db.SmartLists
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

        if (tracked is null)
        {
            return;
        }

        tracked.LastResultCount = resultCount;
        tracked.LastRunAt = runAtUtc;
        tracked.UpdatedAt = DateTime.UtcNow;

        await db.SaveChangesAsync(cancellationToken);
    }

    private static IQueryable<Business> ApplyContains(
        IQueryable<Business> query,
        string? value,
        System.Linq.Expressions.Expression<Func<Business, string>> selector)
    {
        // A null or blank criterion leaves the query unchanged, so every optional filter is
        // opt-in.
        if (string.IsNullOrWhiteSpace(value))
        {
            return query;
        }

        // The constant is lowercased here and the column is lowercased inside BuildContains, which
        // makes the match case-insensitive.
        var normalized = value.Trim().ToLower();

        var lambda = BuildContains(
            selector,
            normalized);

        return query.Where(lambda);
    }

    private static System.Linq.Expressions.Expression<Func<Business, bool>> BuildContains(
        System.Linq.Expressions.Expression<Func<Business, string>> selector,
        string value)
    {
        // Reusing the selector's own parameter keeps its body bound, so the result is x =>
        // selector(x).ToLower().Contains(value).
        var parameter = selector.Parameters[0];

        // Type.EmptyTypes means no generic type arguments, so the call resolves to the
        // parameterless string.ToLower.
        var lower = System.Linq.Expressions.Expression.Call(
            selector.Body,
            nameof(string.ToLower),
            Type.EmptyTypes);

        var contains = System.Linq.Expressions.Expression.Call(
            lower,
            nameof(string.Contains),
            Type.EmptyTypes,
            System.Linq.Expressions.Expression.Constant(value));

        return System.Linq.Expressions.Expression.Lambda<Func<Business, bool>>(
            contains,
            parameter);
    }

    private static string NormalizePostal(string? value)
    {
        // A blank value becomes "", which ApplyContains treats as no filter. Inner spaces are
        // removed as well.
        return string.IsNullOrWhiteSpace(value)
            ? ""
            : value.Replace(" ", "").Trim();
    }
}
