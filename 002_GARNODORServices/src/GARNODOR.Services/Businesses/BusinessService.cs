/*
 * Exposes business queries, searches, imports and edits by passing each call straight to the
 * business repository. The only exception is LoadMoreSmartAsync, which changes the caller's
 * criteria before it forwards them.
 */
using GARNODOR.Core.Businesses;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Importing.Duplicates;
using GARNODOR.Core.Importing.Execution;
using GARNODOR.Core.Importing.Records;
using GARNODOR.Data.Repositories;

namespace GARNODOR.Services.Businesses;

public class BusinessService(IBusinessRepository repository) : IBusinessService
{
    public Task<List<Business>> GetAllAsync() =>
        repository.GetAllAsync();

    public Task<Dictionary<int, string>> GetBusinessNamesAsync() =>
        repository.GetBusinessNamesAsync();

    public Task<List<DuplicateCandidate>> GetDuplicateDetectionCandidatesAsync() =>
        repository.GetDuplicateDetectionCandidatesAsync();

    public Task<List<Business>> GetRecentAsync(int count = 100) =>
        repository.GetRecentAsync(count);

    public Task<List<string>> GetDistinctCategoriesAsync() =>
        repository.GetDistinctCategoriesAsync();

    public Task<List<string>> GetDistinctIndustriesAsync() =>
        repository.GetDistinctIndustriesAsync();

    /// <summary>
    /// The two SearchAsync overloads differ by their second argument. Strings select the city,
    /// province and status filters, and an int caps the number of results.
    /// </summary>
    public Task<List<Business>> SearchAsync(string searchText, string city = "", string province = "", string status = "") =>
        repository.SearchAsync(searchText, city, province, status);

    public Task<List<Business>> SearchAsync(string searchText, int maxResults = 250) =>
        repository.SearchAsync(searchText, maxResults);

    /// <summary>
    /// skip is the paging offset. CountForSmartSearchAsync gives the total for the same criteria,
    /// so a caller can tell whether more rows remain.
    /// </summary>
    public Task<List<Business>> SearchSmartAsync(BusinessSearchCriteria criteria, int skip = 0) =>
        repository.SearchSmartAsync(criteria, skip);

    public Task<int> CountForSmartSearchAsync(BusinessSearchCriteria criteria) =>
        repository.CountForSmartSearchAsync(criteria);

    /// <summary>
    /// MaxResults is set on the caller's own criteria object, so 25000 stays in effect for any
    /// later call that reuses that instance.
    /// </summary>
    public Task<List<Business>> LoadMoreSmartAsync(BusinessSearchCriteria criteria, int skip)
    {
        // Once the user asks for more than a screenful, load everything that
        // matches rather than another slice of the page size. Safety cap only.
        criteria.MaxResults = 25000;
        return repository.SearchSmartAsync(criteria, skip);
    }

    public Task<List<Business>> SearchForDirectMailAsync(DirectMailFilterCriteria criteria, int skip = 0) =>
        repository.SearchForDirectMailAsync(criteria, skip);

    public Task<int> CountForDirectMailAsync(DirectMailFilterCriteria criteria) =>
        repository.CountForDirectMailAsync(criteria);

    public Task<Business?> GetByIdAsync(int id) =>
        repository.GetByIdAsync(id);

    public Task<int> CountAsync() =>
        repository.CountAsync();

    public Task<DashboardStats> GetDashboardStatsAsync() =>
        repository.GetDashboardStatsAsync();

    public Task AddAsync(Business business) =>
        repository.AddAsync(business);

    /// <summary>
    /// Businesses are handed to the repository in groups of batchSize, 500 unless the caller gives
    /// another value.
    /// </summary>
    public Task AddRangeAsync(IEnumerable<Business> businesses, int batchSize = 500) =>
        repository.AddRangeAsync(businesses, batchSize);

    /// <summary>
    /// Takes plain records and returns nothing. ExecuteImportAsync instead takes per-business
    /// instructions, can report progress as integers and returns a result object.
    /// </summary>
    public Task ImportRecordsAsync(IEnumerable<BusinessRecord> records, string source, int? importSessionId = null) =>
        repository.ImportRecordsAsync(records, source, importSessionId);

    public Task<ImportExecutionResult> ExecuteImportAsync(
        IEnumerable<ImportBusinessInstruction> instructions,
        string source,
        int? importSessionId = null,
        IProgress<int>? progress = null) =>
        repository.ExecuteImportAsync(instructions, source, importSessionId, progress);

    public Task UpdateAsync(Business business) =>
        repository.UpdateAsync(business);

    public Task DeleteAsync(int id) =>
        repository.DeleteAsync(id);

    public Task DeleteRangeAsync(IEnumerable<int> ids) =>
        repository.DeleteRangeAsync(ids);

    public Task<int> RemoveSampleDataAsync() =>
        repository.RemoveSampleDataAsync();
}
