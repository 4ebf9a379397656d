/*
 * Sales opportunities: listing, per-business and stage-history queries, saving with the acting
 * user and stage notes, deleting, and a summary of a given list.
 */
using GARNODOR.Core.Entities;

namespace GARNODOR.Services.Opportunities;

public interface IOpportunityService
{
    Task<IReadOnlyList<Opportunity>> GetAllAsync();
    Task<IReadOnlyList<Opportunity>> GetByBusinessAsync(int businessId);
    Task<IReadOnlyList<OpportunityStageHistory>> GetStageHistoryAsync(int opportunityId);
    Task<IReadOnlyList<OpportunityStageHistory>> GetStageHistoryForOpportunitiesAsync(IReadOnlyCollection<int> opportunityIds);
    Task<Opportunity> SaveAsync(Opportunity opportunity, string changedBy = "Current User", string stageNotes = "");
    Task DeleteAsync(int id);
    OpportunitySummary CalculateSummary(IEnumerable<Opportunity> opportunities);
}
