/*
 * Implements CRM notes, follow-ups, activities, attachments and reminders over one repository,
 * trimming text and filling defaults before each write. Adding, editing or deleting a note also
 * writes a completed timeline entry through RecordActivityAsync. Adding or editing a follow-up
 * writes a Planned activity linked by RelatedFollowUpId. Every activity passes through
 * CreateActivityAsync, which validates it, fills blank fields with defaults and stamps its
 * creation time. Reads, and the follow-up complete, reopen and delete calls, go straight to the
 * repository and log nothing.
 */
using GARNODOR.Core.Crm;
using GARNODOR.Core.Entities;
using GARNODOR.Data.Repositories;

namespace GARNODOR.Services.Crm;

/// <summary>Business notes and follow-up management (CRM lite).</summary>
public class BusinessCrmService(IBusinessCrmRepository repository) : IBusinessCrmService
{
    // --- Notes ---
    public Task<List<BusinessNote>> GetNotesAsync(int businessId) => repository.GetNotesAsync(businessId);

    /// <summary>
    /// A blank or whitespace text throws before anything is stored. The note is written first, and
    /// the activity then records the stored, trimmed text.
    /// </summary>
    public async Task<BusinessNote> AddNoteAsync(int businessId, string text, string createdBy = "System")
    {
        if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("Note text is required.", nameof(text));
        // Normalize turns a blank creator into System. The raw createdBy also goes to
        // RecordActivityAsync, which applies the same fallback.
        var note = await repository.AddNoteAsync(new BusinessNote { BusinessId = businessId, Text = text.Trim(), CreatedBy = Normalize(createdBy, "System") });
        await RecordActivityAsync(businessId, ActivityTypes.Note, "Note added", note.Text, createdBy);
        return note;
    }

    /// <summary>
    /// The note is read before it is deleted because the activity needs its business id and text.
    /// When the lookup finds nothing, the delete still runs but no activity is logged.
    /// </summary>
    public async Task DeleteNoteAsync(int noteId, string deletedBy = "")
    {
        var note = await repository.GetNoteByIdAsync(noteId);
        await repository.DeleteNoteAsync(noteId);
        if (note is not null) await RecordActivityAsync(note.BusinessId, ActivityTypes.Note, "Note deleted", note.Text, deletedBy);
    }

    public async Task UpdateNoteAsync(int noteId, string text, string updatedBy = "")
    {
        // Uses the same blank-text rule as AddNoteAsync. The update runs even when the note lookup
        // returns null; in that case only the activity entry is skipped.
        if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("Note text is required.", nameof(text));
        var note = await repository.GetNoteByIdAsync(noteId);
        await repository.UpdateNoteAsync(noteId, text.Trim());
        if (note is not null) await RecordActivityAsync(note.BusinessId, ActivityTypes.Note, "Note updated", text.Trim(), updatedBy);
    }

    // --- Follow-ups ---
    public Task<List<BusinessFollowUp>> GetFollowUpsAsync(int businessId) => repository.GetFollowUpsAsync(businessId);

    public Task<List<BusinessFollowUp>> GetOverdueFollowUpsAsync(DateTime utcNow, int take = 20, CancellationToken cancellationToken = default) =>
        repository.GetOverdueFollowUpsAsync(utcNow, take, cancellationToken);

    public Task<List<BusinessFollowUp>> GetUpcomingFollowUpsAsync(DateTime fromUtc, DateTime toUtc, int take = 20, CancellationToken cancellationToken = default) =>
        repository.GetUpcomingFollowUpsAsync(fromUtc, toUtc, take, cancellationToken);

    public Task<List<BusinessFollowUp>> GetFollowUpsInRangeAsync(DateTime? fromUtc, DateTime? toUtc, CancellationToken cancellationToken = default) =>
        repository.GetFollowUpsInRangeAsync(fromUtc, toUtc, cancellationToken);

    /// <summary>
    /// Rejects a business id of zero or less and a blank subject. A blank type becomes
    /// FollowUpTypes.Call, and a null description or assignee becomes an empty string.
    /// </summary>
    public async Task<BusinessFollowUp> AddFollowUpAsync(int businessId, string type, string subject, string description, DateTime dueAt, string assignedTo = "", string createdBy = "")
    {
        if (businessId <= 0) throw new ArgumentOutOfRangeException(nameof(businessId));
        if (string.IsNullOrWhiteSpace(subject)) throw new ArgumentException("Subject is required.", nameof(subject));
        var normalizedType = Normalize(type, FollowUpTypes.Call);
        var item = await repository.AddFollowUpAsync(new BusinessFollowUp
        {
            BusinessId = businessId,
            Type = normalizedType,
            Subject = subject.Trim(),
            Description = description?.Trim() ?? "",
            DueAt = dueAt,
            AssignedTo = assignedTo?.Trim() ?? ""
        });
        // Logs a Planned activity that mirrors the stored follow-up. It takes RelatedFollowUpId
        // from the returned item, so it has to run after the repository add.
        await CreateActivityAsync(new BusinessActivity
        {
            BusinessId = businessId,
            Type = ActivityTypes.FromFollowUpType(normalizedType),
            Subject = item.Subject,
            Description = item.Description,
            DueAt = dueAt,
            AssignedUser = item.AssignedTo,
            CreatedBy = createdBy,
            Status = ActivityStatuses.Planned,
            RelatedFollowUpId = item.Id
        });
        return item;
    }

    /// <summary>
    /// These three change only the follow-up; none of them writes a timeline activity.
    /// </summary>
    public Task CompleteFollowUpAsync(int followUpId) => repository.CompleteFollowUpAsync(followUpId);
    public Task ReopenFollowUpAsync(int followUpId) => repository.ReopenFollowUpAsync(followUpId);
    public Task DeleteFollowUpAsync(int followUpId) => repository.DeleteFollowUpAsync(followUpId);

    /// <summary>
    /// Values go to the repository as given. The activity that follows has the subject "Updated: "
    /// plus the subject, so Validate's subject check always passes. A businessId of zero or less
    /// makes Validate throw only after the repository update has run.
    /// </summary>
    public async Task UpdateFollowUpAsync(int businessId, int followUpId, string type, string subject, string description, DateTime dueAt, string assignedTo, string createdBy = "")
    {
        await repository.UpdateFollowUpAsync(followUpId, type, subject, description, dueAt, assignedTo);
        await CreateActivityAsync(new BusinessActivity
        {
            BusinessId = businessId,
            Type = ActivityTypes.FromFollowUpType(Normalize(type, FollowUpTypes.Call)),
            Subject = "Updated: " + subject,
            Description = description,
            DueAt = dueAt,
            AssignedUser = assignedTo,
            CreatedBy = createdBy,
            Status = ActivityStatuses.Planned,
            RelatedFollowUpId = followUpId
        });
    }

    public Task<List<BusinessActivity>> GetActivitiesAsync(int businessId, int count = 100) => repository.GetActivitiesAsync(businessId, count);
    public Task<List<BusinessActivity>> SearchActivitiesAsync(ActivityQuery query, CancellationToken cancellationToken = default) => repository.SearchActivitiesAsync(query, cancellationToken);
    public Task<ActivitySummary> GetActivitySummaryAsync(DateTime utcNow, CancellationToken cancellationToken = default) => repository.GetActivitySummaryAsync(utcNow, cancellationToken);

    /// <summary>
    /// Builds an entry that is already completed. A blank type becomes ActivityTypes.System, a
    /// blank subject becomes "Activity", a blank creator becomes "System", and CompletedAt is the
    /// current UTC time. The note methods here, KeyDateService and OpportunityService all log
    /// through this method.
    /// </summary>
    public Task<BusinessActivity> RecordActivityAsync(int businessId, string type, string subject, string description, string createdBy = "System", int? relatedOpportunityId = null) =>
        CreateActivityAsync(new BusinessActivity
        {
            BusinessId = businessId,
            Type = Normalize(type, ActivityTypes.System),
            Subject = Normalize(subject, "Activity"),
            Description = description?.Trim() ?? "",
            CreatedBy = Normalize(createdBy, "System"),
            Status = ActivityStatuses.Completed,
            CompletedAt = DateTime.UtcNow,
            RelatedOpportunityId = relatedOpportunityId
        });

    /// <summary>
    /// Validate runs first, so its checks see the caller's raw values. Afterwards a blank Type
    /// becomes Other, a blank Priority becomes Normal and a blank Status becomes Open. Subject.Trim
    /// needs no null check because Validate has already rejected a blank subject.
    /// </summary>
    public Task<BusinessActivity> CreateActivityAsync(BusinessActivity activity, CancellationToken cancellationToken = default)
    {
        Validate(activity);
        activity.Type = Normalize(activity.Type, ActivityTypes.Other);
        activity.Subject = activity.Subject.Trim();
        activity.Description = activity.Description?.Trim() ?? "";
        activity.Outcome = activity.Outcome?.Trim() ?? "";
        activity.Priority = Normalize(activity.Priority, ActivityPriorities.Normal);
        activity.Status = Normalize(activity.Status, ActivityStatuses.Open);
        activity.AssignedUser = activity.AssignedUser?.Trim() ?? "";
        activity.CreatedBy = Normalize(activity.CreatedBy, "System");
        // A single clock reading is used so that CreatedAt and UpdatedAt are equal on a new
        // activity.
        var now = DateTime.UtcNow;
        activity.CreatedAt = now;
        activity.UpdatedAt = now;
        return repository.AddActivityAsync(activity, cancellationToken);
    }

    /// <summary>
    /// Throws InvalidOperationException when the activity does not exist. Otherwise it marks the
    /// activity Completed and replaces Outcome, turning null into empty. CompletedAt and UpdatedAt
    /// come from two separate clock reads.
    /// </summary>
    public async Task CompleteActivityAsync(int activityId, string outcome = "", CancellationToken cancellationToken = default)
    {
        var activity = await repository.GetActivityAsync(activityId, cancellationToken)
            ?? throw new InvalidOperationException($"Activity {activityId} was not found.");
        activity.Status = ActivityStatuses.Completed;
        activity.Outcome = outcome?.Trim() ?? "";
        activity.CompletedAt = DateTime.UtcNow;
        activity.UpdatedAt = DateTime.UtcNow;
        await repository.UpdateActivityAsync(activity, cancellationToken);
    }

    public Task DeleteActivityAsync(int activityId, CancellationToken cancellationToken = default) => repository.DeleteActivityAsync(activityId, cancellationToken);

    /// <summary>
    /// Requires a positive ActivityId and a non-blank StoragePath. A blank FileName falls back to
    /// the last segment of the storage path, and a blank OriginalFileName falls back to that
    /// FileName. For example, StoragePath "files/a/report.pdf" with both names blank gives
    /// report.pdf for both.
    /// </summary>
    public Task<ActivityAttachment> AddAttachmentAsync(ActivityAttachment attachment, CancellationToken cancellationToken = default)
    {
        if (attachment.ActivityId <= 0) throw new ArgumentOutOfRangeException(nameof(attachment.ActivityId));
        if (string.IsNullOrWhiteSpace(attachment.StoragePath)) throw new ArgumentException("Storage path is required.");
        attachment.FileName = Normalize(attachment.FileName, Path.GetFileName(attachment.StoragePath));
        attachment.OriginalFileName = Normalize(attachment.OriginalFileName, attachment.FileName);
        attachment.UploadedAt = DateTime.UtcNow;
        return repository.AddAttachmentAsync(attachment, cancellationToken);
    }

    public Task<List<ActivityAttachment>> GetAttachmentsAsync(int activityId, CancellationToken cancellationToken = default) => repository.GetAttachmentsAsync(activityId, cancellationToken);

    /// <summary>
    /// A blank reminder type falls back to InApp.
    /// </summary>
    public Task<ActivityReminder> AddReminderAsync(int activityId, DateTime reminderAtUtc, string reminderType = ActivityReminderTypes.InApp, CancellationToken cancellationToken = default) =>
        repository.AddReminderAsync(new ActivityReminder { ActivityId = activityId, ReminderAt = reminderAtUtc, ReminderType = Normalize(reminderType, ActivityReminderTypes.InApp) }, cancellationToken);

    public Task<List<ActivityReminder>> GetPendingRemindersAsync(DateTime dueBeforeUtc, CancellationToken cancellationToken = default) => repository.GetPendingRemindersAsync(dueBeforeUtc, cancellationToken);
    public Task MarkReminderSentAsync(int reminderId, DateTime sentAtUtc, CancellationToken cancellationToken = default) => repository.MarkReminderSentAsync(reminderId, sentAtUtc, cancellationToken);

    /// <summary>
    /// Rejects a null activity, a business id of zero or less, a blank subject and a negative
    /// duration.
    /// </summary>
    private static void Validate(BusinessActivity activity)
    {
        ArgumentNullException.ThrowIfNull(activity);
        if (activity.BusinessId <= 0) throw new ArgumentOutOfRangeException(nameof(BusinessActivity.BusinessId));
        if (string.IsNullOrWhiteSpace(activity.Subject)) throw new ArgumentException("Activity subject is required.");
        if (activity.DurationMinutes < 0) throw new ArgumentOutOfRangeException(nameof(BusinessActivity.DurationMinutes));
        if (activity.DueAt.HasValue && activity.CompletedAt.HasValue && activity.CompletedAt < activity.ActivityAt)
        {
            throw new ArgumentException("Completed time cannot precede activity time.");
        }
    }

    /// <summary>
    /// Returns the fallback for null, empty or whitespace input, and otherwise the trimmed value.
    /// For example, "  Call " gives "Call", and "   " with fallback "System" gives "System".
    /// </summary>
    private static string Normalize(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
