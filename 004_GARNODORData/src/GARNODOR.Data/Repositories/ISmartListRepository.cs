/*
 * Declares saved smart lists and how their criteria are run against businesses: a page of results,
 * a count, and stored run statistics.
 */
using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;

namespace GARNODOR.Data.Repositories;

public interface ISmartListRepository
{
    Task<List<SmartList>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<SmartList?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<SmartList> SaveAsync(SmartList smartList, CancellationToken cancellationToken = default);
    Task DeleteAsync(int id, CancellationToken cancellationToken = default);

    /// <summary>
    /// skip allows the results to be paged; CountAsync takes the same criteria for the total.
    /// </summary>
    Task<List<Business>> ExecuteAsync(SmartListCriteria criteria, int skip = 0,
        CancellationToken cancellationToken = default);
    Task<int> CountAsync(SmartListCriteria criteria, CancellationToken cancellationToken = default);
    /// <summary>
    /// The result count and the run time are supplied by the caller.
    /// </summary>
    Task UpdateRunStatisticsAsync(int id, int resultCount, DateTime runAtUtc,
        CancellationToken cancellationToken = default);
}
