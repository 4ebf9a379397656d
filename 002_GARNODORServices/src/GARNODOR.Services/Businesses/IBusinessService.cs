/*
 * Declares the business data operations: listing and name lookups, duplicate-detection candidates,
 * plain and criteria-based searches with skip-based paging and matching counts, single lookups,
 * counts and dashboard figures, and writes that range from single adds through batched adds and
 * imports to updates and deletes.
 */
using GARNODOR.Core.Businesses;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Importing.Duplicates;
using GARNODOR.Core.Importing.Execution;
using GARNODOR.Core.Importing.Records;

namespace GARNODOR.Services.Businesses;

public interface IBusinessService
{
    Task<List<Business>> GetAllAsync();
    Task<Dictionary<int, string>> GetBusinessNamesAsync();
    Task<List<DuplicateCandidate>> GetDuplicateDetectionCandidatesAsync();
    /// <summary>
    /// count defaults to 100 businesses.
    /// </summary>
    Task<List<Business>> GetRecentAsync(int count = 100);
    Task<List<string>> GetDistinctCategoriesAsync();
    Task<List<string>> GetDistinctIndustriesAsync();
    Task<List<Business>> SearchAsync(string searchText, string city = "", string province = "", string status = "");
    Task<List<Business>> SearchAsync(string searchText, int maxResults = 250);

    /// <summary>
    /// SearchSmartAsync and LoadMoreSmartAsync both take a skip offset. CountForSmartSearchAsync
    /// returns the total for the same criteria, and the direct-mail pair follows the same pattern.
    /// </summary>
    Task<List<Business>> SearchSmartAsync(BusinessSearchCriteria criteria, int skip = 0);
    Task<int> CountForSmartSearchAsync(BusinessSearchCriteria criteria);
    Task<List<Business>> LoadMoreSmartAsync(BusinessSearchCriteria criteria, int skip);
    Task<List<Business>> SearchForDirectMailAsync(DirectMailFilterCriteria criteria, int skip = 0);
    Task<int> CountForDirectMailAsync(DirectMailFilterCriteria criteria);

    Task<Business?> GetByIdAsync(int id);
    Task<int> CountAsync();
    Task<DashboardStats> GetDashboardStatsAsync();

    Task AddAsync(Business business);
    /// <summary>
    /// batchSize defaults to 500 businesses per batch.
    /// </summary>
    Task AddRangeAsync(IEnumerable<Business> businesses, int batchSize = 500);
    Task ImportRecordsAsync(IEnumerable<BusinessRecord> records, string source, int? importSessionId = null);
    /// <summary>
    /// Returns an ImportExecutionResult and can report progress as an int. importSessionId is
    /// optional and may be left null.
    /// </summary>
    Task<ImportExecutionResult> ExecuteImportAsync(IEnumerable<ImportBusinessInstruction> instructions, string source, int? importSessionId = null, IProgress<int>? progress = null);
    Task UpdateAsync(Business business);
    Task DeleteAsync(int id);
    Task DeleteRangeAsync(IEnumerable<int> ids);
    Task<int> RemoveSampleDataAsync();
}
