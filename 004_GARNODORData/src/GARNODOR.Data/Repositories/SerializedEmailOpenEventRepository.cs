/*
 * Sends each IEmailOpenEventRepository call through to an EmailOpenEventRepository inside
 * DbContextAccessGate.RunAsync, and the inner call waits until the gate invokes the wrapping
 * lambda.
 */
using GARNODOR.Core.Marketing;

namespace GARNODOR.Data.Repositories;

public sealed class SerializedEmailOpenEventRepository(EmailOpenEventRepository inner) : IEmailOpenEventRepository
{
    /// <summary>
    /// Only the generic helper exists here because all three forwarded methods return
    /// Task&lt;T&gt;. A method returning a plain Task would need the non-generic overload that the
    /// sibling wrappers declare.
    /// </summary>
    private static Task<T> RunAsync<T>(Func<Task<T>> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) => DbContextAccessGate.RunAsync(operation, callerName);

        public Task<bool> RecordOpenAsync(EmailOpenEvent openEvent, CancellationToken cancellationToken = default) => RunAsync(() => inner.RecordOpenAsync(openEvent, cancellationToken));
        public Task<List<EmailOpenEvent>> GetForCampaignAsync(int campaignId, CancellationToken cancellationToken = default) => RunAsync(() => inner.GetForCampaignAsync(campaignId, cancellationToken));
        public Task<EmailCampaignRecipient?> GetRecipientByTokenAsync(string token, CancellationToken cancellationToken = default) => RunAsync(() => inner.GetRecipientByTokenAsync(token, cancellationToken));
}
