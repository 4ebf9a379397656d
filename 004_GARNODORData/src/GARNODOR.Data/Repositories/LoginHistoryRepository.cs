/*
 * Appends sign-in audit rows and returns them in pages, newest first, with the page size and page
 * number clamped to valid ranges.
 */
using GARNODOR.Core.Common;
using GARNODOR.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace GARNODOR.Data.Repositories;

public class LoginHistoryRepository : ILoginHistoryRepository
{
    private readonly AppDbContext db;

    public LoginHistoryRepository(AppDbContext db)
    {
        this.db = db;
    }

    public async Task RecordAsync(string username, string displayName, string eventType,
        CancellationToken cancellationToken = default)
    {
        // The timestamp comes from the local clock (DateTime.Now), unlike the UTC times used by
        // the other repositories.
        db.LoginHistory.Add(new LoginHistoryEntry
        {
            Username = username,
            DisplayName = displayName,
            EventType = eventType,
            TimestampLocal = DateTime.Now
        });
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<PagedResult<LoginHistoryEntry>> GetPagedAsync(int pageNumber, int pageSize,
        CancellationToken cancellationToken = default)
    {
        // For example, with 45 rows and pageSize 20 there are 3 pages; pageNumber 9 is clamped to
        // 3, skips 40 rows and returns 5. An empty table still counts as 1 page.
        var clampedPageSize = Math.Clamp(pageSize, 1, 1000);
        var query = db.LoginHistory.AsNoTracking();
        var totalCount = await query.CountAsync(cancellationToken);
        var totalPages = totalCount == 0 ? 1 : (int)Math.Ceiling(totalCount / (double)clampedPageSize);
        var clampedPage = Math.Clamp(pageNumber, 1, totalPages);
        var items = await query
            .OrderByDescending(x => x.TimestampLocal)
            .Skip((clampedPage - 1) * clampedPageSize)
            .Take(clampedPageSize)
            .ToListAsync(cancellationToken);
        return new PagedResult<LoginHistoryEntry>(items, clampedPage, clampedPageSize, totalCount);
    }
}
