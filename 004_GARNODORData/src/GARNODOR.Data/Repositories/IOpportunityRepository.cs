/*
 * Declares opportunity storage with stage history. OpportunityRepository records who made each
 * change under changedBy, which defaults to "Current User".
 */
using Microsoft.EntityFrameworkCore;

using GARNODOR.Core.Entities;

namespace GARNODOR.Data.Repositories;

public interface IOpportunityRepository
{
    Task<IReadOnlyList<Opportunity>> GetAllAsync();
    Task<IReadOnlyList<Opportunity>> GetByBusinessAsync(int businessId);
    Task<Opportunity?> GetByIdAsync(int id);
    Task<Opportunity> AddAsync(Opportunity opportunity, string changedBy = "Current User");
    /// <summary>
    /// In the implementation, stageNotes is only stored when the stage actually changes.
    /// </summary>
    Task<Opportunity> UpdateAsync(Opportunity opportunity, string changedBy = "Current User", string stageNotes = "");
    Task DeleteAsync(int id);
    Task<IReadOnlyList<OpportunityStageHistory>> GetStageHistoryAsync(int opportunityId);
    /// <summary>
    /// Fetches history for many opportunities in one call.
    /// </summary>
    Task<IReadOnlyList<OpportunityStageHistory>> GetStageHistoryForOpportunitiesAsync(
        IReadOnlyCollection<int> opportunityIds);
}
