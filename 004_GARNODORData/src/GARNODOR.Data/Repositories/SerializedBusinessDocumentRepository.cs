/*
 * Routes each document call (list by business, fetch by id, add, delete) through
 * DbContextAccessGate.RunAsync, handing the gate a lambda that calls the wrapped
 * BusinessDocumentRepository along with the public method's name. It uses the same pair of
 * forwarding helpers as the other wrappers.
 */
namespace GARNODOR.Data.Repositories;

public sealed class SerializedBusinessDocumentRepository : IBusinessDocumentRepository
{
    /// <summary>
    /// The concrete repository that runs the document work once the gate invokes each lambda.
    /// </summary>
    private readonly BusinessDocumentRepository inner;

    public SerializedBusinessDocumentRepository(BusinessDocumentRepository inner) => this.inner = inner;

    private static Task<T> RunAsync<T>(Func<Task<T>> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) =>
        DbContextAccessGate.RunAsync(operation, callerName);

    private static Task RunAsync(Func<Task> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) =>
        DbContextAccessGate.RunAsync(operation, callerName);

    public Task<List<GARNODOR.Core.Entities.BusinessDocument>> GetByBusinessAsync(int businessId, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.GetByBusinessAsync(businessId, cancellationToken));

    public Task<GARNODOR.Core.Entities.BusinessDocument> GetByIdAsync(int id, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.GetByIdAsync(id, cancellationToken));

    public Task<GARNODOR.Core.Entities.BusinessDocument> AddAsync(GARNODOR.Core.Entities.BusinessDocument document, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.AddAsync(document, cancellationToken));

    /// <summary>
    /// Delete returns no value, so it binds to the non-generic helper.
    /// </summary>
    public Task DeleteAsync(int id, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.DeleteAsync(id, cancellationToken));
}
