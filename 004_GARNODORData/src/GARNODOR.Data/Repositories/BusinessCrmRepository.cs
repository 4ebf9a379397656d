/*
 * Reads and writes the CRM records kept for businesses: notes, follow-ups, activities, attachments
 * and reminders, all through one AppDbContext. Reads use AsNoTracking, so the entities they return
 * are detached from the context. Inserts clear the change tracker before adding, so only the new
 * row is saved. Edits and deletes by id mostly run as set-based ExecuteUpdate or ExecuteDelete
 * statements that skip the tracker and silently affect zero rows when the id is absent.
 * UpdateActivityAsync instead finds a tracked entity, copies values onto it, and throws when none
 * exists.
 */
using GARNODOR.Core.Crm;
using GARNODOR.Core.Entities;
using GARNODOR.Data;
using Microsoft.EntityFrameworkCore;

namespace GARNODOR.Data.Repositories;

public class BusinessCrmRepository : IBusinessCrmRepository
{
    /// <summary>
    /// Shared by every method; the Clear calls in the add methods detach anything tracked in this
    /// context instance at that moment, including unsaved changes from other callers.
    /// </summary>
    private readonly AppDbContext db;

    public BusinessCrmRepository(AppDbContext db)
    {
        this.db = db;
    }

    public Task<List<BusinessNote>> GetNotesAsync(int businessId)
    {
        // Returns all notes for the business, newest first, with no limit on the count.
        return db.BusinessNotes
            .AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .OrderByDescending(x => x.CreatedAt)
            .ToListAsync();
    }

    public Task<BusinessNote?> GetNoteByIdAsync(int noteId)
    {
        return db.BusinessNotes
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == noteId);
    }

    public async Task<BusinessNote> AddNoteAsync(BusinessNote note)
    {
        // Clear detaches all tracked entities, so SaveChanges inserts only this note;
        // store-generated values such as an identity key are written back onto the same instance
        // that is returned.
        db.ChangeTracker.Clear();
        db.BusinessNotes.Add(note);
        await db.SaveChangesAsync();
        return note;
    }

    public async Task DeleteNoteAsync(int noteId)
    {
        // Issues a single DELETE without loading the row, and raises no error when no note has
        // this id.
        await db.BusinessNotes
            .Where(x => x.Id == noteId)
            .ExecuteDeleteAsync();
    }

    public async Task UpdateNoteAsync(int noteId, string text)
    {
        // Only Text is overwritten; no other column, such as a timestamp, is touched.
        await db.BusinessNotes
            .Where(x => x.Id == noteId)
            .ExecuteUpdateAsync(setter => setter
                .SetProperty(x => x.Text, text));
    }

    public Task<List<BusinessFollowUp>> GetFollowUpsAsync(int businessId)
    {
        // Ordering by a bool puts false first, so open follow-ups (CompletedAt null) come before
        // completed ones, and each group is sorted by earliest DueAt.
        return db.BusinessFollowUps
            .AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .OrderBy(x => x.CompletedAt.HasValue)
            .ThenBy(x => x.DueAt)
            .ToListAsync();
    }

    public Task<List<BusinessFollowUp>> GetOverdueFollowUpsAsync(
        DateTime utcNow,
        int take = 20,
        CancellationToken cancellationToken = default)
    {
        // Bounds the row count, e.g. take 0 or -5 becomes 1 and take 5000 becomes 1000.
        var safeTake = Math.Clamp(take, 1, 1000);

        return db.BusinessFollowUps
            .AsNoTracking()
            .Where(x => !x.CompletedAt.HasValue
                        && x.Status != "Completed"
                        && x.DueAt < utcNow)
            .OrderBy(x => x.DueAt)
            .Take(safeTake)
            .ToListAsync(cancellationToken);
    }

    public Task<List<BusinessFollowUp>> GetUpcomingFollowUpsAsync(
        DateTime fromUtc,
        DateTime toUtc,
        int take = 20,
        CancellationToken cancellationToken = default)
    {
        var safeTake = Math.Clamp(take, 1, 1000);

        return db.BusinessFollowUps
            .AsNoTracking()
            .Where(x => !x.CompletedAt.HasValue
                        && x.Status != "Completed"
                        && x.DueAt >= fromUtc
                        && x.DueAt < toUtc)
            .OrderBy(x => x.DueAt)
            .Take(safeTake)
            .ToListAsync(cancellationToken);
    }

    public Task<List<BusinessFollowUp>> GetFollowUpsInRangeAsync(
        DateTime? fromUtc,
        DateTime? toUtc,
        CancellationToken cancellationToken = default)
    {
        // Unlike the queries above, this one keeps completed follow-ups. Either bound may be null,
        // and with both null it returns every follow-up.
        IQueryable<BusinessFollowUp> query = db.BusinessFollowUps.AsNoTracking();

        if (fromUtc.HasValue)
        {
            query = query.Where(x => x.DueAt >= fromUtc.Value);
        }

        if (toUtc.HasValue)
        {
            query = query.Where(x => x.DueAt < toUtc.Value);
        }

        return query
            .OrderBy(x => x.DueAt)
            .ToListAsync(cancellationToken);
    }

    public async Task<BusinessFollowUp> AddFollowUpAsync(BusinessFollowUp followUp)
    {
        db.ChangeTracker.Clear();
        db.BusinessFollowUps.Add(followUp);
        await db.SaveChangesAsync();
        return followUp;
    }

    public async Task CompleteFollowUpAsync(int followUpId)
    {
        // Sets both completion markers together, so the open filters above exclude the row.
        // CompletedAt is the current UTC time, not a value the caller supplies.
        await db.BusinessFollowUps
            .Where(x => x.Id == followUpId)
            .ExecuteUpdateAsync(setter => setter
                .SetProperty(x => x.Status, "Completed")
                .SetProperty(x => x.CompletedAt, DateTime.UtcNow));
    }

    public async Task ReopenFollowUpAsync(int followUpId)
    {
        // Resets both markers, so the row again passes the open filters used by the overdue and
        // upcoming queries.
        await db.BusinessFollowUps
            .Where(x => x.Id == followUpId)
            .ExecuteUpdateAsync(setter => setter
                .SetProperty(x => x.Status, "Pending")
                .SetProperty(x => x.CompletedAt, (DateTime?)null));
    }

    public async Task DeleteFollowUpAsync(int followUpId)
    {
        await db.BusinessFollowUps
            .Where(x => x.Id == followUpId)
            .ExecuteDeleteAsync();
    }

    public async Task UpdateFollowUpAsync(
        int followUpId,
        string type,
        string subject,
        string? description,
        DateTime dueAt,
        string? assignedTo)
    {
        // Overwrites every listed field, so callers must pass current values for fields they mean
        // to keep; a null description or assignedTo clears that column. Status and CompletedAt are
        // left unchanged.
        await db.BusinessFollowUps
            .Where(x => x.Id == followUpId)
            .ExecuteUpdateAsync(setter => setter
                .SetProperty(x => x.Type, type)
                .SetProperty(x => x.Subject, subject)
                .SetProperty(x => x.Description, description)
                .SetProperty(x => x.DueAt, dueAt)
                .SetProperty(x => x.AssignedTo, assignedTo));
    }

    public Task<List<BusinessActivity>> GetActivitiesAsync(int businessId, int count = 100)
    {
        // Filters only by business; the search orders by newest ActivityAt and clamps count to the
        // range 1 to 50000.
        return SearchActivitiesAsync(
            new ActivityQuery
            {
                BusinessId = businessId,
                Take = count
            });
    }

    public async Task<List<BusinessActivity>> SearchActivitiesAsync(ActivityQuery query, CancellationToken cancellationToken = default)
    {
        IQueryable<BusinessActivity> data = db.BusinessActivities
            .AsNoTracking();

        // Each filter applies only when it is set, and blank or whitespace strings are skipped
        // rather than matched. All applied filters combine with AND.
        if (query.BusinessId.HasValue)
        {
            data = data.Where(x => x.BusinessId == query.BusinessId.Value);
        }

        if (!string.IsNullOrWhiteSpace(query.Type))
        {
            data = data.Where(x => x.Type == query.Type);
        }

        if (!string.IsNullOrWhiteSpace(query.Status))
        {
            data = data.Where(x => x.Status == query.Status);
        }

        if (!string.IsNullOrWhiteSpace(query.AssignedUser))
        {
            data = data.Where(x => x.AssignedUser == query.AssignedUser);
        }

        if (query.FromUtc.HasValue)
        {
            // Same half-open range as the follow-up queries, applied to ActivityAt.
            data = data.Where(x => x.ActivityAt >= query.FromUtc.Value);
        }

        if (query.ToUtc.HasValue)
        {
            data = data.Where(x => x.ActivityAt < query.ToUtc.Value);
        }

        // The comparison with true means an unset or false flag skips the filter.
        if (query.DueOnly == true)
        {
            data = data.Where(x => x.DueAt != null);
        }

        if (query.OverdueOnly == true)
        {
            // Overdue here excludes both Completed and Cancelled activities, while the follow-up
            // queries check only Completed.
            var now = DateTime.UtcNow;
            data = data.Where(x => x.DueAt != null && x.DueAt < now && x.Status != "Completed" && x.Status != "Cancelled");
        }

        var safeTake = Math.Clamp(query.Take, 1, 50000);

        return await data
            .OrderByDescending(x => x.ActivityAt)
            .ThenByDescending(x => x.Id)
            .Take(safeTake)
            .ToListAsync(cancellationToken);
    }

    public async Task<ActivitySummary> GetActivitySummaryAsync(DateTime utcNow, CancellationToken cancellationToken = default)
    {
        // Finds the Monday that starts the week. DayOfWeek counts Sunday as 0, so Sunday gives
        // (0+6)%7 = 6 and moves back six days, Monday gives 0, and Wednesday (3) gives 2.
        var today = utcNow.Date;
        var tomorrow = today.AddDays(1);
        var weekday = (int)today.DayOfWeek;
        var offset = (weekday + 6) % 7;
        var weekStart = today.AddDays(-offset);

        var summary = new ActivitySummary();

        // Runs four separate COUNT queries, so rows changed between them can make the totals
        // disagree slightly.
        summary.OpenCount = await db.BusinessActivities
            .CountAsync(x => x.Status != "Completed" && x.Status != "Cancelled", cancellationToken);

        // Due today covers the calendar day [today, tomorrow), whereas overdue compares with the
        // exact utcNow, so an open item due earlier today is counted in both.
        summary.DueTodayCount = await db.BusinessActivities
            .CountAsync(x => x.DueAt != null
                && x.DueAt >= today
                && x.DueAt < tomorrow
                && x.Status != "Completed"
                && x.Status != "Cancelled", cancellationToken);

        summary.OverdueCount = await db.BusinessActivities
            .CountAsync(x => x.DueAt != null
                && x.DueAt < utcNow
                && x.Status != "Completed"
                && x.Status != "Cancelled", cancellationToken);

        // Counts from Monday 00:00 up to the end of today by CompletedAt alone, whatever the
        // Status.
        summary.CompletedThisWeekCount = await db.BusinessActivities
            .CountAsync(x => x.CompletedAt != null
                && x.CompletedAt >= weekStart
                && x.CompletedAt < tomorrow, cancellationToken);

        return summary;
    }

    public Task<BusinessActivity?> GetActivityAsync(int activityId, CancellationToken cancellationToken = default)
    {
        return db.BusinessActivities
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == activityId, cancellationToken);
    }

    public async Task<BusinessActivity> AddActivityAsync(BusinessActivity activity, CancellationToken cancellationToken = default)
    {
        db.ChangeTracker.Clear();
        db.BusinessActivities.Add(activity);
        await db.SaveChangesAsync(cancellationToken);
        return activity;
    }

    public async Task UpdateActivityAsync(BusinessActivity activity, CancellationToken cancellationToken = default)
    {
        // Checks entities already tracked by the context before querying. A queried row is loaded
        // as tracked, so SaveChanges can detect the changes.
        var tracked = db.BusinessActivities.Local.FirstOrDefault(x => x.Id == activity.Id);
        tracked ??= await db.BusinessActivities.FirstOrDefaultAsync(x => x.Id == activity.Id, cancellationToken);

        if (tracked is null)
        {
            throw new InvalidOperationException($"Activity {activity.Id} was not found.");
        }

        // SetValues copies the scalar properties of the passed object onto the tracked entity;
        // only values that differ are marked modified, so SaveChanges updates just those columns.
        db.Entry(tracked).CurrentValues.SetValues(activity);
        await db.SaveChangesAsync(cancellationToken);
    }

    public Task DeleteActivityAsync(int activityId, CancellationToken cancellationToken = default)
    {
        // Returns the delete task directly, and affects zero rows when the id is missing.
        return db.BusinessActivities
            .Where(x => x.Id == activityId)
            .ExecuteDeleteAsync(cancellationToken);
    }

    public async Task<ActivityAttachment> AddAttachmentAsync(ActivityAttachment attachment, CancellationToken cancellationToken = default)
    {
        // Same clear-then-insert sequence as the other add methods.
        db.ChangeTracker.Clear();
        db.ActivityAttachments.Add(attachment);
        await db.SaveChangesAsync(cancellationToken);
        return attachment;
    }

    public Task<List<ActivityAttachment>> GetAttachmentsAsync(int activityId, CancellationToken cancellationToken = default)
    {
        // Lists the activity's attachments, most recently uploaded first.
        return db.ActivityAttachments
            .AsNoTracking()
            .Where(x => x.ActivityId == activityId)
            .OrderByDescending(x => x.UploadedAt)
            .ToListAsync(cancellationToken);
    }

    public Task DeleteAttachmentAsync(int attachmentId, CancellationToken cancellationToken = default)
    {
        return db.ActivityAttachments
            .Where(x => x.Id == attachmentId)
            .ExecuteDeleteAsync(cancellationToken);
    }

    public async Task<ActivityReminder> AddReminderAsync(ActivityReminder reminder, CancellationToken cancellationToken = default)
    {
        db.ChangeTracker.Clear();
        db.ActivityReminders.Add(reminder);
        await db.SaveChangesAsync(cancellationToken);
        return reminder;
    }

    public Task<List<ActivityReminder>> GetPendingRemindersAsync(DateTime dueBeforeUtc, CancellationToken cancellationToken = default)
    {
        // ReminderAt equal to dueBeforeUtc counts as due. Results come back detached and earliest
        // first, so each one must be marked sent separately through MarkReminderSentAsync.
        return db.ActivityReminders
            .AsNoTracking()
            .Where(x => !x.IsSent && x.ReminderAt <= dueBeforeUtc)
            .OrderBy(x => x.ReminderAt)
            .ToListAsync(cancellationToken);
    }

    public Task MarkReminderSentAsync(int reminderId, DateTime sentAtUtc, CancellationToken cancellationToken = default)
    {
        // Once IsSent is true the pending query excludes the reminder. The update does not check
        // whether it was already sent, so a repeat call overwrites SentAt.
        return db.ActivityReminders
            .Where(x => x.Id == reminderId)
            .ExecuteUpdateAsync(setter => setter
                .SetProperty(x => x.IsSent, true)
                .SetProperty(x => x.SentAt, sentAtUtc), cancellationToken);
    }
}
