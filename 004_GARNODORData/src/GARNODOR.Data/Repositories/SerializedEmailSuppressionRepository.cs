/*
 * Forwards every IEmailSuppressionRepository operation to an EmailSuppressionRepository. Each call
 * is wrapped as a deferred delegate and handed to DbContextAccessGate.RunAsync together with the
 * calling method's name.
 */
using GARNODOR.Core.Marketing;

namespace GARNODOR.Data.Repositories;

public sealed class SerializedEmailSuppressionRepository(EmailSuppressionRepository inner) : IEmailSuppressionRepository
{
    /// <summary>
    /// The lambda captures the cancellation token, so the token reaches only the inner call and is
    /// never passed to the gate as an argument.
    /// </summary>
    private static Task<T> RunAsync<T>(Func<Task<T>> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) => DbContextAccessGate.RunAsync(operation, callerName);
    private static Task RunAsync(Func<Task> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) => DbContextAccessGate.RunAsync(operation, callerName);

        public Task<List<EmailSuppression>> GetAllAsync(CancellationToken cancellationToken = default) => RunAsync(() => inner.GetAllAsync(cancellationToken));
        public Task<HashSet<string>> GetAllEmailsAsync(CancellationToken cancellationToken = default) => RunAsync(() => inner.GetAllEmailsAsync(cancellationToken));
        public Task<bool> IsSuppressedAsync(string email, CancellationToken cancellationToken = default) => RunAsync(() => inner.IsSuppressedAsync(email, cancellationToken));
        /// <summary>
        /// AddAsync and RemoveAsync return a plain Task, so they bind to the non-generic RunAsync
        /// overload.
        /// </summary>
        public Task AddAsync(string email, string reason, CancellationToken cancellationToken = default) => RunAsync(() => inner.AddAsync(email, reason, cancellationToken));
        public Task RemoveAsync(int id, CancellationToken cancellationToken = default) => RunAsync(() => inner.RemoveAsync(id, cancellationToken));
}
