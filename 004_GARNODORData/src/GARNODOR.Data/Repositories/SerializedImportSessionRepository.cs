/*
 * Forwards IImportSessionRepository calls to an ImportSessionRepository through
 * DbContextAccessGate.RunAsync. Unlike most sibling wrappers, these methods take no cancellation
 * token, so none is passed along.
 */
using GARNODOR.Core.Entities;

namespace GARNODOR.Data.Repositories;

public sealed class SerializedImportSessionRepository(ImportSessionRepository inner) : IImportSessionRepository
{
    private static Task<T> RunAsync<T>(Func<Task<T>> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) => DbContextAccessGate.RunAsync(operation, callerName);
    private static Task RunAsync(Func<Task> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) => DbContextAccessGate.RunAsync(operation, callerName);

        /// <summary>
        /// The default of 25 applies only to callers using this class type. Callers holding an
        /// IImportSessionRepository get that interface's declared default instead.
        /// </summary>
        public Task<List<ImportSession>> GetRecentAsync(int count = 25) => RunAsync(() => inner.GetRecentAsync(count));
        public Task<int> CountAsync() => RunAsync(() => inner.CountAsync());
        public Task<int> TotalImportedRowsAsync() => RunAsync(() => inner.TotalImportedRowsAsync());
        public Task AddAsync(ImportSession session) => RunAsync(() => inner.AddAsync(session));
        /// <summary>
        /// ids is passed as given, and any enumeration of it happens inside the inner call once the
        /// gate starts it.
        /// </summary>
        public Task<Dictionary<int, string?>> GetSourceFilesByIdsAsync(IEnumerable<int> ids) => RunAsync(() => inner.GetSourceFilesByIdsAsync(ids));
}
