/*
 * Stores opportunities and their stage history. Creating an opportunity writes an initial history
 * row, and an update writes a transition row when the stage changes (compared without regard to
 * case). Lists show open opportunities first, then order by expected close date, then by most
 * recent update.
 */
using GARNODOR.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace GARNODOR.Data.Repositories;

public sealed class OpportunityRepository : IOpportunityRepository
{
    private readonly AppDbContext db;

    public OpportunityRepository(AppDbContext db)
    {
        this.db = db;
    }

    public async Task<IReadOnlyList<Opportunity>> GetAllAsync()
    {
        // The "Open" status sorts to 0 and every other status to 1, so open opportunities come
        // first.
        return await db.Opportunities
            .AsNoTracking()
            .OrderBy(x => x.Status == "Open" ? 0 : 1)
            .ThenBy(x => x.ExpectedCloseDate)
            .ThenByDescending(x => x.UpdatedAt)
            .ToListAsync();
    }

    public async Task<IReadOnlyList<Opportunity>> GetByBusinessAsync(int businessId)
    {
        return await db.Opportunities
            .AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .OrderBy(x => x.Status == "Open" ? 0 : 1)
            .ThenBy(x => x.ExpectedCloseDate)
            .ThenByDescending(x => x.UpdatedAt)
            .ToListAsync();
    }

    public Task<Opportunity?> GetByIdAsync(int id)
    {
        // Returns an untracked entity, or null when the id is missing.
        return db.Opportunities.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id);
    }

    /// <summary>
    /// Saves twice without a transaction: the first save assigns the Id that the history row's
    /// OpportunityId needs. Both timestamps and the history ChangedAt share one instant.
    /// </summary>
    public async Task<Opportunity> AddAsync(Opportunity opportunity, string changedBy = "Current User")
    {
        var now = DateTime.UtcNow;
        opportunity.CreatedAt = now;
        opportunity.UpdatedAt = now;

        db.Opportunities.Add(opportunity);
        await db.SaveChangesAsync();

        // The first history row has an empty FromStage and records the initial stage.
        db.OpportunityStageHistory.Add(new OpportunityStageHistory
        {
            OpportunityId = opportunity.Id,
            FromStage = string.Empty,
            ToStage = opportunity.Stage,
            ChangedBy = changedBy,
            Notes = "Opportunity created",
            ChangedAt = now
        });
        await db.SaveChangesAsync();

        return opportunity;
    }

    public async Task<Opportunity> UpdateAsync(Opportunity opportunity, string changedBy = "Current User", string stageNotes = "")
    {
        // Detach any tracked instance to avoid duplicate-tracking errors
        var tracked = db.ChangeTracker.Entries<Opportunity>()
            .FirstOrDefault(e => e.Entity.Id == opportunity.Id);
        // If an instance stayed tracked, the query below would return it instead of the stored
        // row, and previousStage would not reflect the database.
        if (tracked is not null)
            tracked.State = EntityState.Detached;

        // SingleAsync throws when the id does not exist.
        var existing = await db.Opportunities.SingleAsync(x => x.Id == opportunity.Id);
        var previousStage = existing.Stage;
        // Changing "proposal" to "Proposal" updates Stage but writes no history row.
        var stageChanged = !string.Equals(previousStage, opportunity.Stage, StringComparison.OrdinalIgnoreCase);

        // Only the listed fields are copied; BusinessId and CreatedAt keep their stored values.
        existing.Name = opportunity.Name;
        existing.Type = opportunity.Type;
        existing.Stage = opportunity.Stage;
        existing.Status = opportunity.Status;
        existing.EstimatedValue = opportunity.EstimatedValue;
        existing.Probability = opportunity.Probability;
        existing.ExpectedCloseDate = opportunity.ExpectedCloseDate;
        existing.AssignedUser = opportunity.AssignedUser;
        existing.Description = opportunity.Description;
        existing.Notes = opportunity.Notes;
        existing.LostReason = opportunity.LostReason;
        existing.WonAt = opportunity.WonAt;
        existing.LostAt = opportunity.LostAt;
        // The same value becomes the history ChangedAt, so the transition time equals the row's
        // update time.
        existing.UpdatedAt = DateTime.UtcNow;

        if (stageChanged)
        {
            db.OpportunityStageHistory.Add(new OpportunityStageHistory
            {
                OpportunityId = existing.Id,
                FromStage = previousStage,
                ToStage = existing.Stage,
                ChangedBy = changedBy,
                Notes = stageNotes,
                ChangedAt = existing.UpdatedAt
            });
        }

        // One save writes both the opportunity changes and any new history row.
        await db.SaveChangesAsync();
        return existing;
    }

    public async Task DeleteAsync(int id)
    {
        // An unknown id is ignored.
        var opportunity = await db.Opportunities.SingleOrDefaultAsync(x => x.Id == id);
        if (opportunity is null)
        {
            return;
        }

        db.Opportunities.Remove(opportunity);
        await db.SaveChangesAsync();
    }

    public async Task<IReadOnlyList<OpportunityStageHistory>> GetStageHistoryAsync(int opportunityId)
    {
        return await db.OpportunityStageHistory
            .AsNoTracking()
            .Where(x => x.OpportunityId == opportunityId)
            .OrderByDescending(x => x.ChangedAt)
            .ToListAsync();
    }

    public async Task<IReadOnlyList<OpportunityStageHistory>> GetStageHistoryForOpportunitiesAsync(
        IReadOnlyCollection<int> opportunityIds)
    {
        // Returns an empty list for no ids without querying.
        if (opportunityIds.Count == 0)
        {
            return [];
        }

        // History rows for all the ids come back in one list ordered newest first, with the
        // opportunities mixed together.
        return await db.OpportunityStageHistory
            .AsNoTracking()
            .Where(x => opportunityIds.Contains(x.OpportunityId))
            .OrderByDescending(x => x.ChangedAt)
            .ToListAsync();
    }
}
