/*
 * Saves opportunities and writes a timeline activity for each save. SaveAsync loads the stored
 * copy first, then normalizes the opportunity so Status, Probability and the Won and Lost dates
 * follow the stage. It then adds or updates it and records the differences between the two copies
 * as an activity. CalculateSummary works in memory on a given list: it counts open opportunities,
 * sums their values and probability-weighted values, and finds the earliest expected close date.
 */
using GARNODOR.Core.Crm;
using GARNODOR.Core.Entities;
using GARNODOR.Data.Repositories;
using GARNODOR.Services.Crm;

namespace GARNODOR.Services.Opportunities;

public sealed class OpportunityService(
    IOpportunityRepository repository,
    IBusinessCrmService crmService) : IOpportunityService
{
    public Task<IReadOnlyList<Opportunity>> GetAllAsync() => repository.GetAllAsync();

    public Task<IReadOnlyList<Opportunity>> GetByBusinessAsync(int businessId) => repository.GetByBusinessAsync(businessId);

    public Task<IReadOnlyList<OpportunityStageHistory>> GetStageHistoryAsync(int opportunityId) =>
        repository.GetStageHistoryAsync(opportunityId);

    public Task<IReadOnlyList<OpportunityStageHistory>> GetStageHistoryForOpportunitiesAsync(IReadOnlyCollection<int> opportunityIds) =>
        repository.GetStageHistoryForOpportunitiesAsync(opportunityIds);

    public Task DeleteAsync(int id) => repository.DeleteAsync(id);

    public async Task<Opportunity> SaveAsync(
        Opportunity opportunity,
        string changedBy = "Current User",
        string stageNotes = "")
    {
        // Read before normalization changes the object. An Id above 0 that is no longer stored
        // gives null, which leads to AddAsync below.
        var previous = opportunity.Id > 0
            ? await repository.GetByIdAsync(opportunity.Id)
            : null;

        // Throws InvalidOperationException before any write when validation fails.
        NormalizeAndValidate(opportunity);

        var saved = previous is null
            ? await repository.AddAsync(opportunity, changedBy)
            : await repository.UpdateAsync(opportunity, changedBy, stageNotes);

        await RecordTimelineActivityAsync(previous, saved, changedBy, stageNotes);
        return saved;
    }

    public OpportunitySummary CalculateSummary(IEnumerable<Opportunity> opportunities)
    {
        // Status is compared ignoring case. For example, open values of 10,000 at 50% and 4,000 at
        // 25% give 14,000 in total and 6,000 weighted. With nothing open, the earliest close date
        // is null.
        var open = opportunities.Where(x => string.Equals(x.Status, "Open", StringComparison.OrdinalIgnoreCase)).ToArray();
        return new OpportunitySummary(
            open.Length,
            open.Sum(x => x.EstimatedValue),
            open.Sum(x => x.EstimatedValue * x.Probability / 100m),
            open.Where(x => x.ExpectedCloseDate.HasValue).Select(x => x.ExpectedCloseDate).OrderBy(x => x).FirstOrDefault());
    }

    /// <summary>
    /// A new opportunity gets a "Created" entry with its stage, value and probability. An update is
    /// "Moved" when the stage changed, ignoring case, and "Updated" otherwise, and it lists each
    /// change. Stage notes are appended only on updates.
    /// </summary>
    private async Task RecordTimelineActivityAsync(Opportunity? previous, Opportunity saved, string changedBy, string stageNotes)
    {
        string outcome;
        string details;
        if (previous is null)
        {
            outcome = "Created: " + saved.Name;
            details = $"Stage: {OpportunityStageLabels.Current.Label(saved.Stage)}; Value: {saved.EstimatedValue:C0}; Probability: {saved.Probability}%.";
        }
        else
        {
            var changes = BuildChanges(previous, saved);
            outcome = !string.Equals(previous.Stage, saved.Stage, StringComparison.OrdinalIgnoreCase)
                ? "Moved: " + saved.Name
                : "Updated: " + saved.Name;

            details = changes.Count > 0
                ? string.Join("; ", changes) + "."
                : "Opportunity details were saved.";

            if (!string.IsNullOrWhiteSpace(stageNotes))
            {
                details += " Note: " + stageNotes.Trim();
            }
        }

        var activityType = "Opportunity";
        // Customer Won or Customer Lost is used only on the save that enters that status; a new
        // opportunity saved as Won also counts, since previous is null.
        if (string.Equals(saved.Status, "Won", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(previous?.Status, "Won", StringComparison.OrdinalIgnoreCase))
        {
            activityType = "Customer Won";
        }
        else if (string.Equals(saved.Status, "Lost", StringComparison.OrdinalIgnoreCase)
                 && !string.Equals(previous?.Status, "Lost", StringComparison.OrdinalIgnoreCase))
        {
            activityType = "Customer Lost";
        }

        // The activity is credited to the assigned user when there is one. If someone else made
        // the save, " (Actioned by" plus that user's name is appended.
        var performedBy = string.IsNullOrWhiteSpace(saved.AssignedUser) ? changedBy : saved.AssignedUser;
        if (!string.IsNullOrWhiteSpace(saved.AssignedUser) && !string.Equals(changedBy, saved.AssignedUser, StringComparison.OrdinalIgnoreCase))
        {
            details += " (Actioned by " + changedBy + ".)";
        }

        // Passing saved.Id links the activity to the opportunity.
        await crmService.RecordActivityAsync(
            saved.BusinessId,
            activityType,
            outcome,
            details,
            performedBy,
            saved.Id);
    }

    /// <summary>
    /// Stage, status, name, type and owner are compared as trimmed text, with a blank shown as "not
    /// set". Value and probability are compared as numbers, and the close date is compared exactly
    /// and shown as yyyy-MM-dd. Description, notes and lost reason appear only as "updated"
    /// markers.
    /// </summary>
    private static List<string> BuildChanges(Opportunity before, Opportunity after)
    {
        var changes = new List<string>();
        AddChange(changes, "Stage", OpportunityStageLabels.Current.Label(before.Stage), OpportunityStageLabels.Current.Label(after.Stage));
        AddChange(changes, "Status", before.Status, after.Status);
        AddChange(changes, "Name", before.Name, after.Name);
        AddChange(changes, "Type", before.Type, after.Type);
        AddChange(changes, "Owner", before.AssignedUser, after.AssignedUser);
        if (before.EstimatedValue != after.EstimatedValue)
            changes.Add($"Value {before.EstimatedValue:C0} → {after.EstimatedValue:C0}");
        if (before.Probability != after.Probability)
            changes.Add($"Probability {before.Probability}% → {after.Probability}%");
        if (before.ExpectedCloseDate != after.ExpectedCloseDate)
        {
            changes.Add($"Expected close {before.ExpectedCloseDate?.ToString("yyyy-MM-dd") ?? "not set"} → {after.ExpectedCloseDate?.ToString("yyyy-MM-dd") ?? "not set"}");
        }

        if (!string.Equals(before.Description, after.Description, StringComparison.Ordinal))
            changes.Add("Description updated");
        if (!string.Equals(before.Notes, after.Notes, StringComparison.Ordinal))
            changes.Add("Internal notes updated");
        if (!string.Equals(before.LostReason, after.LostReason, StringComparison.Ordinal))
            changes.Add("Lost reason updated");
        return changes;
    }

    private static void AddChange(ICollection<string> changes, string label, string before, string after)
    {
        // For example, Type "" changed to "Renewal" gives "Type not set → Renewal", while " x "
        // and "x" count as unchanged.
        var beforeValue = string.IsNullOrWhiteSpace(before) ? "not set" : before.Trim();
        var afterValue = string.IsNullOrWhiteSpace(after) ? "not set" : after.Trim();
        if (!string.Equals(beforeValue, afterValue, StringComparison.Ordinal))
        {
            changes.Add($"{label} {beforeValue} → {afterValue}");
        }
    }

    /// <summary>
    /// Trimming happens before validation, so a name made only of spaces fails the required check.
    /// </summary>
    private static void NormalizeAndValidate(Opportunity opportunity)
    {
        opportunity.Name = opportunity.Name.Trim();
        opportunity.Type = opportunity.Type.Trim();
        opportunity.AssignedUser = opportunity.AssignedUser.Trim();
        opportunity.Description = opportunity.Description.Trim();
        opportunity.Notes = opportunity.Notes.Trim();
        opportunity.LostReason = opportunity.LostReason.Trim();

        if (opportunity.BusinessId <= 0)
            throw new InvalidOperationException("A business is required.");

        if (string.IsNullOrWhiteSpace(opportunity.Name))
            throw new InvalidOperationException("Opportunity Name is required.");

        if (!OpportunityStages.IsValid(opportunity.Stage))
            throw new InvalidOperationException("Select a valid pipeline stage.");

        // The value and probability checks run before the stage overrides below, so a Probability
        // of 150 throws even on a Won stage.
        if (opportunity.EstimatedValue < 0)
            throw new InvalidOperationException("Estimated Value cannot be negative.");

        if (opportunity.Probability is < 0 or > 100)
            throw new InvalidOperationException("Probability must be between 0 and 100.");

        // The stage decides the status, compared case-sensitively. Won forces Probability 100 and
        // keeps an existing WonAt. Lost forces 0 and keeps an existing LostAt and LostReason. Any
        // other stage is Open and clears both dates and the lost reason.
        if (opportunity.Stage == "Won")
        {
            opportunity.Status = "Won";
            opportunity.Probability = 100;
            opportunity.WonAt ??= DateTime.UtcNow;
            opportunity.LostAt = null;
            opportunity.LostReason = "";
        }
        else if (opportunity.Stage == "Lost")
        {
            opportunity.Status = "Lost";
            opportunity.Probability = 0;
            opportunity.LostAt ??= DateTime.UtcNow;
            opportunity.WonAt = null;
        }
        else
        {
            opportunity.Status = "Open";
            opportunity.WonAt = null;
            opportunity.LostAt = null;
            opportunity.LostReason = "";
        }
    }
}
