/*
 * Routes each IEmailTemplateRepository call to an EmailTemplateRepository through
 * DbContextAccessGate.RunAsync. It builds one lambda per call, so the inner work begins only when
 * the gate runs it.
 */
using GARNODOR.Core.Marketing;

namespace GARNODOR.Data.Repositories;

public sealed class SerializedEmailTemplateRepository(EmailTemplateRepository inner) : IEmailTemplateRepository
{
    private static Task<T> RunAsync<T>(Func<Task<T>> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) => DbContextAccessGate.RunAsync(operation, callerName);
    /// <summary>
    /// Used by DeleteAsync, the only forwarded method here that returns a non-generic Task.
    /// </summary>
    private static Task RunAsync(Func<Task> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) => DbContextAccessGate.RunAsync(operation, callerName);

        public Task<List<EmailTemplate>> GetAllAsync(CancellationToken cancellationToken = default) => RunAsync(() => inner.GetAllAsync(cancellationToken));
        public Task<EmailTemplate?> GetByIdAsync(int id, CancellationToken cancellationToken = default) => RunAsync(() => inner.GetByIdAsync(id, cancellationToken));
        /// <summary>
        /// SaveAsync returns the template instance the inner repository yields, and the wrapper
        /// neither copies nor inspects it.
        /// </summary>
        public Task<EmailTemplate> SaveAsync(EmailTemplate template, CancellationToken cancellationToken = default) => RunAsync(() => inner.SaveAsync(template, cancellationToken));
        public Task DeleteAsync(int id, CancellationToken cancellationToken = default) => RunAsync(() => inner.DeleteAsync(id, cancellationToken));
}
