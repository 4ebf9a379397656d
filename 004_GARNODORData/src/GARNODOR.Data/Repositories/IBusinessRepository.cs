using Microsoft.EntityFrameworkCore;

using GARNODOR.Core.Businesses;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Importing.Duplicates;
using GARNODOR.Core.Importing.Execution;
using GARNODOR.Core.Importing.Records;

namespace GARNODOR.Data.Repositories;

/// <summary>
/// Business data access, including search, import and bulk deletion.
/// </summary>
public interface IBusinessRepository
{
    Task<List<Business>> GetAllAsync();

    /// <summary>
    /// Returns a map of business id to business name.
    /// </summary>
    Task<Dictionary<int, string>> GetBusinessNamesAsync();

    /// <summary>
    /// Minimal projection of every business for the import duplicate detector.
    /// </summary>
    Task<List<DuplicateCandidate>> GetDuplicateDetectionCandidatesAsync();

    Task<List<Business>> GetRecentAsync(int count = 100);

    /// <summary>
    /// Returns the distinct category values across all businesses.
    /// </summary>
    Task<List<string>> GetDistinctCategoriesAsync();

    /// <summary>
    /// Returns the distinct industry values across all businesses.
    /// </summary>
    Task<List<string>> GetDistinctIndustriesAsync();

    /// <summary>
    /// Search with optional city, province and status-or-category filters.
    /// </summary>
    Task<List<Business>> SearchAsync(
        string searchText,
        string city = "",
        string province = "",
        string statusOrCategory = "");
    Task<List<Business>> SearchAsync(string searchText, int maxResults = 250);
    /// <summary>
    /// One page of results; skip is the number of rows passed over. CountForSmartSearchAsync gives
    /// the total for the same criteria.
    /// </summary>
    Task<List<Business>> SearchSmartAsync(BusinessSearchCriteria criteria, int skip = 0);
    Task<int> CountForSmartSearchAsync(BusinessSearchCriteria criteria);
    /// <summary>
    /// One page of direct mail targets; CountForDirectMailAsync gives the total for the same
    /// criteria.
    /// </summary>
    Task<List<Business>> SearchForDirectMailAsync(DirectMailFilterCriteria criteria, int skip = 0);
    Task<int> CountForDirectMailAsync(DirectMailFilterCriteria criteria);
    /// <summary>
    /// Null when no business has the id.
    /// </summary>
    Task<Business?> GetByIdAsync(int id);
    Task<int> CountAsync();
    Task<DashboardStats> GetDashboardStatsAsync();

    Task AddAsync(Business business);
    /// <summary>
    /// Saves after every batchSize rows.
    /// </summary>
    Task AddRangeAsync(IEnumerable<Business> businesses, int batchSize = 500);

    /// <summary>
    /// Inserts businesses built from import records. Pass the import-session id to
    /// attribute every inserted row to that session.
    /// </summary>
    Task ImportRecordsAsync(IEnumerable<BusinessRecord> records, string source,
        int? importSessionId = null);

    /// <summary>
    /// Executes the given import instructions, optionally attributing each row to
    /// an import session and reporting progress.
    /// </summary>
    Task<ImportExecutionResult> ExecuteImportAsync(
        IEnumerable<ImportBusinessInstruction> instructions,
        string source,
        int? importSessionId = null,
        IProgress<int>? progress = null);

    Task UpdateAsync(Business business);
    Task DeleteAsync(int id);

    /// <summary>
    /// Deletes a batch of businesses by id.
    /// </summary>
    Task DeleteRangeAsync(IEnumerable<int> ids);

    /// <summary>
    /// Removes businesses created as sample data.
    /// Returns the number of records removed.
    /// </summary>
    Task<int> RemoveSampleDataAsync();
}
