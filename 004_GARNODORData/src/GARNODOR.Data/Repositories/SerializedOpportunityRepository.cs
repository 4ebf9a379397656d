/*
 * Sends every IOpportunityRepository operation to an OpportunityRepository inside
 * DbContextAccessGate.RunAsync. Each inner call is deferred in a lambda and named through
 * CallerMemberName.
 */
using GARNODOR.Core.Entities;

namespace GARNODOR.Data.Repositories;

public sealed class SerializedOpportunityRepository(OpportunityRepository inner) : IOpportunityRepository
{
    private static Task<T> RunAsync<T>(Func<Task<T>> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) => DbContextAccessGate.RunAsync(operation, callerName);
    private static Task RunAsync(Func<Task> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) => DbContextAccessGate.RunAsync(operation, callerName);

        public Task<IReadOnlyList<Opportunity>> GetAllAsync() => RunAsync(() => inner.GetAllAsync());
        public Task<IReadOnlyList<Opportunity>> GetByBusinessAsync(int businessId) => RunAsync(() => inner.GetByBusinessAsync(businessId));
        public Task<Opportunity?> GetByIdAsync(int id) => RunAsync(() => inner.GetByIdAsync(id));
        /// <summary>
        /// The "Current User" default for changedBy applies only to calls made through this class
        /// type. Through IOpportunityRepository the interface's own default is used, and either
        /// value is forwarded verbatim.
        /// </summary>
        public Task<Opportunity> AddAsync(Opportunity opportunity, string changedBy = "Current User") => RunAsync(() => inner.AddAsync(opportunity, changedBy));
        /// <summary>
        /// Returns the inner result as it is, including null when the inner repository yields none.
        /// </summary>
        public Task<Opportunity?> UpdateAsync(Opportunity opportunity, string changedBy = "Current User", string stageNotes = "") => RunAsync(() => inner.UpdateAsync(opportunity, changedBy, stageNotes));
        public Task DeleteAsync(int id) => RunAsync(() => inner.DeleteAsync(id));
        public Task<IReadOnlyList<OpportunityStageHistory>> GetStageHistoryAsync(int opportunityId) => RunAsync(() => inner.GetStageHistoryAsync(opportunityId));
        /// <summary>
        /// The id collection reference is forwarded as is, and the wrapper builds no copy before
        /// the gate runs the inner lookup.
        /// </summary>
        public Task<IReadOnlyList<OpportunityStageHistory>> GetStageHistoryForOpportunitiesAsync(IReadOnlyCollection<int> opportunityIds) => RunAsync(() => inner.GetStageHistoryForOpportunitiesAsync(opportunityIds));
}
