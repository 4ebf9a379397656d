/*
 * Forwards the whole IBusinessRepository surface to the wrapped BusinessRepository: queries,
 * counts, smart and direct-mail searches, imports, updates and deletes. Each call is placed in a
 * lambda that goes to DbContextAccessGate.RunAsync. The two private RunAsync helpers differ only
 * in whether the operation yields a value, and both attach the calling member's name through
 * CallerMemberName. Related methods such as SearchSmartAsync and CountForSmartSearchAsync are
 * separate gate calls, each its own operation.
 */
namespace GARNODOR.Data.Repositories;

/// <summary>
/// Thin decorator over <see cref="BusinessRepository"/> that funnels every
/// entry point through <see cref="DbContextAccessGate"/>. Use this wrapper
/// for any repository resolved from the root scope (e.g. ViewModels,
/// background coordinators) — never resolve <see cref="BusinessRepository"/>
/// directly from the root container.
/// </summary>
public sealed class SerializedBusinessRepository : IBusinessRepository
{
    /// <summary>
    /// Set once in the constructor and used only inside the lambdas below.
    /// </summary>
    private readonly BusinessRepository inner;

    public SerializedBusinessRepository(BusinessRepository inner)
    {
        this.inner = inner;
    }

    /// <summary>
    /// callerName is filled at compile time with the public method's name, so GetAllAsync passes
    /// "GetAllAsync". A caller that passes a value explicitly overrides it.
    /// </summary>
    private static Task<T> RunAsync<T>(Func<Task<T>> operation,
        [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null)
    {
        return DbContextAccessGate.RunAsync(operation, callerName);
    }

    private static Task RunAsync(Func<Task> operation,
        [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null)
    {
        return DbContextAccessGate.RunAsync(operation, callerName);
    }

    public Task<List<GARNODOR.Core.Entities.Business>> GetAllAsync()
    {
        return RunAsync(() => inner.GetAllAsync());
    }

    public Task<Dictionary<int, string>> GetBusinessNamesAsync()
    {
        return RunAsync(() => inner.GetBusinessNamesAsync());
    }

    public Task<List<GARNODOR.Core.Importing.Duplicates.DuplicateCandidate>> GetDuplicateDetectionCandidatesAsync()
    {
        return RunAsync(() => inner.GetDuplicateDetectionCandidatesAsync());
    }

    public Task<List<GARNODOR.Core.Entities.Business>> GetRecentAsync(int count = 100)
    {
        return RunAsync(() => inner.GetRecentAsync(count));
    }

    public Task<List<string>> GetDistinctCategoriesAsync()
    {
        return RunAsync(() => inner.GetDistinctCategoriesAsync());
    }

    public Task<List<string>> GetDistinctIndustriesAsync()
    {
        return RunAsync(() => inner.GetDistinctIndustriesAsync());
    }

    public Task<List<GARNODOR.Core.Entities.Business>> SearchAsync(string? searchText, string city = "",
        string province = "", string statusOrCategory = "")
    {
        return RunAsync(() => inner.SearchAsync(searchText, city, province, statusOrCategory));
    }

    public Task<List<GARNODOR.Core.Entities.Business>> SearchAsync(string? searchText, int maxResults = 250)
    {
        return RunAsync(() => inner.SearchAsync(searchText, maxResults));
    }

    /// <summary>
    /// skip defaults to 0 here and is forwarded as given. The matching total comes from
    /// CountForSmartSearchAsync, which is a separate gate call.
    /// </summary>
    public Task<List<GARNODOR.Core.Entities.Business>> SearchSmartAsync(GARNODOR.Core.Businesses.BusinessSearchCriteria criteria, int skip = 0)
    {
        return RunAsync(() => inner.SearchSmartAsync(criteria, skip));
    }

    public Task<int> CountForSmartSearchAsync(GARNODOR.Core.Businesses.BusinessSearchCriteria criteria)
    {
        return RunAsync(() => inner.CountForSmartSearchAsync(criteria));
    }

    public Task<List<GARNODOR.Core.Entities.Business>> SearchForDirectMailAsync(GARNODOR.Core.Businesses.DirectMailFilterCriteria criteria, int skip = 0)
    {
        return RunAsync(() => inner.SearchForDirectMailAsync(criteria, skip));
    }

    public Task<int> CountForDirectMailAsync(GARNODOR.Core.Businesses.DirectMailFilterCriteria criteria)
    {
        return RunAsync(() => inner.CountForDirectMailAsync(criteria));
    }

    public Task<GARNODOR.Core.Entities.Business?> GetByIdAsync(int id)
    {
        return RunAsync(() => inner.GetByIdAsync(id));
    }

    public Task<int> CountAsync()
    {
        return RunAsync(() => inner.CountAsync());
    }

    public Task<GARNODOR.Core.Entities.DashboardStats> GetDashboardStatsAsync()
    {
        return RunAsync(() => inner.GetDashboardStatsAsync());
    }

    public Task AddAsync(GARNODOR.Core.Entities.Business business)
    {
        return RunAsync(() => inner.AddAsync(business));
    }

    /// <summary>
    /// batchSize 500 is this wrapper's default. The whole batched insert runs inside one delegate,
    /// so it passes through the gate once rather than once per batch.
    /// </summary>
    public Task AddRangeAsync(IEnumerable<GARNODOR.Core.Entities.Business> businesses, int batchSize = 500)
    {
        return RunAsync(() => inner.AddRangeAsync(businesses, batchSize));
    }

    /// <summary>
    /// This wrapper does not enumerate records. The sequence reaches the inner method only when the
    /// gate runs the delegate.
    /// </summary>
    public Task ImportRecordsAsync(IEnumerable<GARNODOR.Core.Importing.Records.BusinessRecord> records, string source,
        int? importSessionId = null)
    {
        return RunAsync(() => inner.ImportRecordsAsync(records, source, importSessionId));
    }

    /// <summary>
    /// Any progress reports come from the inner import and not from this layer. The whole import,
    /// with its result, is a single gate call.
    /// </summary>
    public Task<GARNODOR.Core.Importing.Execution.ImportExecutionResult> ExecuteImportAsync(
        IEnumerable<GARNODOR.Core.Importing.Execution.ImportBusinessInstruction> instructions,
        string source,
        int? importSessionId = null,
        IProgress<int>? progress = null)
    {
        return RunAsync(() => inner.ExecuteImportAsync(instructions, source, importSessionId, progress));
    }

    public Task UpdateAsync(GARNODOR.Core.Entities.Business business)
    {
        return RunAsync(() => inner.UpdateAsync(business));
    }

    public Task DeleteAsync(int id)
    {
        return RunAsync(() => inner.DeleteAsync(id));
    }

    public Task DeleteRangeAsync(IEnumerable<int> ids)
    {
        return RunAsync(() => inner.DeleteRangeAsync(ids));
    }

    public Task<int> RemoveSampleDataAsync()
    {
        return RunAsync(() => inner.RemoveSampleDataAsync());
    }
}
