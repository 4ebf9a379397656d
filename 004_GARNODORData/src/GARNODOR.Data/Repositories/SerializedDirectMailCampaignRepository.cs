/*
 * Places DbContextAccessGate in front of each direct-mail campaign operation by handing the gate a
 * lambda that calls the wrapped DirectMailCampaignRepository, tagged with the public method's
 * name. Results, including a null from GetByIdAsync and the HashSet lookups, come back exactly as
 * the inner repository returns them.
 */
using GARNODOR.Core.Marketing;

namespace GARNODOR.Data.Repositories;

public sealed class SerializedDirectMailCampaignRepository : IDirectMailCampaignRepository
{
    private readonly DirectMailCampaignRepository inner;

    public SerializedDirectMailCampaignRepository(DirectMailCampaignRepository inner) => this.inner = inner;

    private static Task<T> RunAsync<T>(Func<Task<T>> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) =>
        DbContextAccessGate.RunAsync(operation, callerName);

    private static Task RunAsync(Func<Task> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) =>
        DbContextAccessGate.RunAsync(operation, callerName);

    public Task<List<DirectMailCampaign>> GetAllAsync(CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.GetAllAsync(cancellationToken));

    public Task<DirectMailCampaign?> GetByIdAsync(int id, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.GetByIdAsync(id, cancellationToken));

    /// <summary>
    /// Campaign and recipients travel together in one delegate, so creation is a single gate call.
    /// The recipient list reference is handed on as is.
    /// </summary>
    public Task<DirectMailCampaign> CreateAsync(DirectMailCampaign campaign,
        IReadOnlyList<DirectMailCampaignRecipient> recipients, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.CreateAsync(campaign, recipients, cancellationToken));

    public Task<List<DirectMailCampaignRecipient>> GetRecipientsAsync(int campaignId, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.GetRecipientsAsync(campaignId, cancellationToken));

    /// <summary>
    /// A name check followed by CreateAsync is two separate gate calls, and nothing in this wrapper
    /// ties them together.
    /// </summary>
    public Task<bool> CampaignNameExistsAsync(string name, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.CampaignNameExistsAsync(name, cancellationToken));

    public Task<HashSet<int>> GetCampaignIdsMatchingRecipientAsync(string search, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.GetCampaignIdsMatchingRecipientAsync(search, cancellationToken));

    /// <summary>
    /// includeAlreadyCompleted defaults to false here and is forwarded explicitly, so the inner
    /// method's own default never applies.
    /// </summary>
    public Task<List<DirectMailCampaignRecipient>> GetPendingRecipientsAsync(int campaignId, bool includeAlreadyCompleted = false, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.GetPendingRecipientsAsync(campaignId, includeAlreadyCompleted, cancellationToken));

    /// <summary>
    /// The inner update receives the same recipient instance the caller holds.
    /// </summary>
    public Task UpdateRecipientAsync(DirectMailCampaignRecipient recipient, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.UpdateRecipientAsync(recipient, cancellationToken));

    public Task UpdateCampaignAsync(DirectMailCampaign campaign, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.UpdateCampaignAsync(campaign, cancellationToken));

    public Task<HashSet<int>> GetMailedBusinessIdsAsync(CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.GetMailedBusinessIdsAsync(cancellationToken));

    public Task DeleteCampaignAsync(int campaignId, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.DeleteCampaignAsync(campaignId, cancellationToken));
}
