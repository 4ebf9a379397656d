/*
 * Wraps an EmailCampaignRepository and offers the same IEmailCampaignRepository operations,
 * sending every call unchanged to it but only through DbContextAccessGate.RunAsync. Each public
 * method wraps the inner call and its arguments in a lambda, so the inner method starts only when
 * the gate invokes that delegate, not when the wrapper is called. The wrapper holds no state
 * besides the inner instance.
 */
using GARNODOR.Core.Marketing;

namespace GARNODOR.Data.Repositories;

public sealed class SerializedEmailCampaignRepository(EmailCampaignRepository inner) : IEmailCampaignRepository
{
    /// <summary>
    /// CallerMemberName fills callerName with the name of the public method that called this
    /// helper, for example "GetByIdAsync", so the gate receives the operation's name without each
    /// wrapper spelling it out.
    /// </summary>
    private static Task<T> RunAsync<T>(Func<Task<T>> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) => DbContextAccessGate.RunAsync(operation, callerName);
    /// <summary>
    /// Overload resolution picks this helper for inner calls that return a plain Task, such as
    /// UpdateRecipientAsync. Calls that return Task&lt;T&gt; bind to the generic helper, whose
    /// delegate type matches them exactly.
    /// </summary>
    private static Task RunAsync(Func<Task> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) => DbContextAccessGate.RunAsync(operation, callerName);

        public Task<List<EmailCampaign>> GetAllAsync(CancellationToken cancellationToken = default) => RunAsync(() => inner.GetAllAsync(cancellationToken));
        public Task<EmailCampaign?> GetByIdAsync(int id, CancellationToken cancellationToken = default) => RunAsync(() => inner.GetByIdAsync(id, cancellationToken));
        public Task<EmailCampaign> CreateAsync(EmailCampaign campaign, IReadOnlyList<EmailCampaignRecipient> recipients, CancellationToken cancellationToken = default) => RunAsync(() => inner.CreateAsync(campaign, recipients, cancellationToken));
        public Task<List<EmailCampaignRecipient>> GetRecipientsAsync(int campaignId, CancellationToken cancellationToken = default) => RunAsync(() => inner.GetRecipientsAsync(campaignId, cancellationToken));
        public Task<HashSet<int>> GetCampaignIdsMatchingRecipientAsync(string search, CancellationToken cancellationToken = default) => RunAsync(() => inner.GetCampaignIdsMatchingRecipientAsync(search, cancellationToken));
        public Task<List<EmailCampaignRecipient>> GetPendingRecipientsAsync(int campaignId, CancellationToken cancellationToken = default) => RunAsync(() => inner.GetPendingRecipientsAsync(campaignId, cancellationToken));
        public Task UpdateRecipientAsync(EmailCampaignRecipient recipient, CancellationToken cancellationToken = default) => RunAsync(() => inner.UpdateRecipientAsync(recipient, cancellationToken));
        public Task UpdateCampaignAsync(EmailCampaign campaign, CancellationToken cancellationToken = default) => RunAsync(() => inner.UpdateCampaignAsync(campaign, cancellationToken));
        public Task<HashSet<string>> GetEmailsSentForTemplateAsync(int templateId, CancellationToken cancellationToken = default) => RunAsync(() => inner.GetEmailsSentForTemplateAsync(templateId, cancellationToken));
}
