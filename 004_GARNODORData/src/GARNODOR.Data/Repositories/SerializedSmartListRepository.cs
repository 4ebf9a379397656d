/*
 * Wraps a SmartListRepository and sends each ISmartListRepository call through
 * DbContextAccessGate.RunAsync instead of calling it directly. Each public method passes the inner
 * call as a lambda, so the inner repository is only invoked when the gate runs the delegate, and
 * it also passes the name of the public method that was called.
 */
using System.Runtime.CompilerServices;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;

namespace GARNODOR.Data.Repositories;

/// <summary>
/// Serializes every Smart List operation through the shared EF access gate.
/// </summary>
public sealed class SerializedSmartListRepository : ISmartListRepository
{
    private readonly SmartListRepository inner;

    public SerializedSmartListRepository(SmartListRepository inner)
    {
        this.inner = inner;
    }

    /// <summary>
    /// CallerMemberName fills callerName with the calling public method's name, so GetAllAsync
    /// passes "GetAllAsync" to the gate along with the deferred operation.
    /// </summary>
    private static Task<T> RunAsync<T>(
        Func<Task<T>> operation,
        [CallerMemberName] string callerName = "")
        => DbContextAccessGate.RunAsync(operation, callerName);

    /// <summary>
    /// This overload serves the members that return a plain Task, DeleteAsync and
    /// UpdateRunStatisticsAsync, and forwards the caller name the same way as the generic version.
    /// </summary>
    private static Task RunAsync(
        Func<Task> operation,
        [CallerMemberName] string callerName = "")
        => DbContextAccessGate.RunAsync(operation, callerName);

    /// <summary>
    /// The lambda captures the arguments but does not start the inner query, so no EF work starts
    /// before the gate invokes the delegate.
    /// </summary>
    public Task<List<SmartList>> GetAllAsync(CancellationToken cancellationToken = default)
        => RunAsync(() => inner.GetAllAsync(cancellationToken));

    public Task<SmartList?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
        => RunAsync(() => inner.GetByIdAsync(id, cancellationToken));

    public Task<SmartList> SaveAsync(SmartList smartList, CancellationToken cancellationToken = default)
        => RunAsync(() => inner.SaveAsync(smartList, cancellationToken));

    public Task DeleteAsync(int id, CancellationToken cancellationToken = default)
        => RunAsync(() => inner.DeleteAsync(id, cancellationToken));

    public Task<List<Business>> ExecuteAsync(
        SmartListCriteria criteria,
        int skip = 0,
        CancellationToken cancellationToken = default)
        => RunAsync(() => inner.ExecuteAsync(criteria, skip, cancellationToken));

    public Task<int> CountAsync(
        SmartListCriteria criteria,
        CancellationToken cancellationToken = default)
        => RunAsync(() => inner.CountAsync(criteria, cancellationToken));

    public Task UpdateRunStatisticsAsync(
        int id,
        int resultCount,
        DateTime runAtUtc,
        CancellationToken cancellationToken = default)
        => RunAsync(() => inner.UpdateRunStatisticsAsync(id, resultCount, runAtUtc, cancellationToken));
}
