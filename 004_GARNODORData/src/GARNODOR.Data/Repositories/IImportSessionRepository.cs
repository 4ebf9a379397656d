using Microsoft.EntityFrameworkCore;

using GARNODOR.Core.Entities;

namespace GARNODOR.Data.Repositories;

/// <summary>
/// Import session records and totals over them.
/// </summary>
public interface IImportSessionRepository
{
    /// <summary>
    /// Most recent import sessions.
    /// </summary>
    Task<List<ImportSession>> GetRecentAsync(int count = 25);

    /// <summary>Total number of persisted import sessions.</summary>
    Task<int> CountAsync();

    /// <summary>Total number of rows imported across sessions.</summary>
    Task<int> TotalImportedRowsAsync();

    /// <summary>
    /// Persists one import session.
    /// </summary>
    Task AddAsync(ImportSession session);

    /// <summary>
    /// Maps each given <see cref="ImportSession"/> id to its stored source file.
    /// Ids no longer in the database are absent from the result.
    /// </summary>
    Task<Dictionary<int, string>> GetSourceFilesByIdsAsync(IEnumerable<int> ids);
}
