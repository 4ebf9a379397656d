/*
 * Wraps a LoginHistoryRepository so that recording and paging login history each run as a delegate
 * inside DbContextAccessGate.RunAsync, tagged with the public method's name.
 */
using GARNODOR.Core.Common;
using GARNODOR.Core.Entities;

namespace GARNODOR.Data.Repositories;

public sealed class SerializedLoginHistoryRepository(LoginHistoryRepository inner) : ILoginHistoryRepository
{
    private static Task RunAsync(Func<Task> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) => DbContextAccessGate.RunAsync(operation, callerName);
    private static Task<T> RunAsync<T>(Func<Task<T>> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) => DbContextAccessGate.RunAsync(operation, callerName);

        public Task RecordAsync(string username, string displayName, string eventType, CancellationToken cancellationToken = default) => RunAsync(() => inner.RecordAsync(username, displayName, eventType, cancellationToken));
        /// <summary>
        /// pageNumber and pageSize go to the inner repository as given, and the wrapper does no
        /// range checking of its own.
        /// </summary>
        public Task<PagedResult<LoginHistoryEntry>> GetPagedAsync(int pageNumber, int pageSize, CancellationToken cancellationToken = default) => RunAsync(() => inner.GetPagedAsync(pageNumber, pageSize, cancellationToken));
}
