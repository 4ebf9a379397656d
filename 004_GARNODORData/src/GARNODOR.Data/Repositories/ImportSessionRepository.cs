/*
 * Stores import sessions and answers summary queries over them: the newest sessions, how many
 * there are, the total of imported rows, and a source file lookup by session Id. AddAsync saves at
 * once.
 */
using GARNODOR.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace GARNODOR.Data.Repositories;

public class ImportSessionRepository : IImportSessionRepository
{
    private readonly AppDbContext db;

    public ImportSessionRepository(AppDbContext db)
    {
        this.db = db;
    }

    public async Task<List<ImportSession>> GetRecentAsync(int count = 25)
    {
        // Newest first by StartedAt. The count caps the list and is 25 by default.
        return await db.ImportSessions
            .OrderByDescending(x => x.StartedAt)
            .Take(count)
            .ToListAsync();
    }

    public async Task<int> CountAsync()
    {
        return await db.ImportSessions.CountAsync();
    }

    public async Task<int> TotalImportedRowsAsync()
    {
        // Row counts are loaded into memory and summed there, so an empty table gives 0.
        var values = await db.ImportSessions
            .Select(x => x.ImportedRows)
            .ToListAsync();

        return values.Sum();
    }

    public async Task AddAsync(ImportSession session)
    {
        db.ImportSessions.Add(session);
        await db.SaveChangesAsync();
    }

    public async Task<Dictionary<int, string>> GetSourceFilesByIdsAsync(IEnumerable<int> ids)
    {
        // Duplicate ids are dropped before the Contains query. An empty input returns an empty
        // dictionary without querying. Ids with no session are simply absent from the result.
        var idList = ids.Distinct().ToList();
        if (idList.Count == 0)
        {
            return new Dictionary<int, string>();
        }

        return await db.ImportSessions
            .Where(x => idList.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.SourceFile);
    }
}
