/*
 * Declares how direct-mail campaigns and their recipients are stored, including name checks,
 * recipient search, pending-recipient retrieval and campaign deletion.
 */
using Microsoft.EntityFrameworkCore;

using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;

namespace GARNODOR.Data.Repositories;

public interface IDirectMailCampaignRepository
{
    Task<List<DirectMailCampaign>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<DirectMailCampaign?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// The campaign and its recipient list are created in one call.
    /// </summary>
    Task<DirectMailCampaign> CreateAsync(DirectMailCampaign campaign,
        IReadOnlyList<DirectMailCampaignRecipient> recipients,
        CancellationToken cancellationToken = default);
    Task<List<DirectMailCampaignRecipient>> GetRecipientsAsync(int campaignId,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Lets a caller test whether a campaign name is already used before creating another with the
    /// same name.
    /// </summary>
    Task<bool> CampaignNameExistsAsync(string name,
        CancellationToken cancellationToken = default);
    Task<HashSet<int>> GetCampaignIdsMatchingRecipientAsync(string search,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// includeAlreadyCompleted defaults to false.
    /// </summary>
    Task<List<DirectMailCampaignRecipient>> GetPendingRecipientsAsync(int campaignId,
        bool includeAlreadyCompleted = false,
        CancellationToken cancellationToken = default);
    Task UpdateRecipientAsync(DirectMailCampaignRecipient recipient,
        CancellationToken cancellationToken = default);
    Task UpdateCampaignAsync(DirectMailCampaign campaign,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the mailed business ids as a set for quick membership checks.
    /// </summary>
    Task<HashSet<int>> GetMailedBusinessIdsAsync(CancellationToken cancellationToken = default);
    Task DeleteCampaignAsync(int campaignId,
        CancellationToken cancellationToken = default);
}
