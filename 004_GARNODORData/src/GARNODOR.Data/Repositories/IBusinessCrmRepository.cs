/*
 * Declares how CRM data attached to a business is stored: notes, follow-ups, the activity
 * timeline, activity attachments and activity reminders.
 */
using Microsoft.EntityFrameworkCore;

using GARNODOR.Core.Crm;
using GARNODOR.Core.Entities;

namespace GARNODOR.Data.Repositories;

public interface IBusinessCrmRepository
{
    /// <summary>
    /// Notes are listed per business and edited or deleted by their own id.
    /// </summary>
    Task<List<BusinessNote>> GetNotesAsync(int businessId);
    Task<BusinessNote?> GetNoteByIdAsync(int noteId);
    Task<BusinessNote> AddNoteAsync(BusinessNote note);
    Task DeleteNoteAsync(int noteId);
    /// <summary>
    /// Takes only the note id and the new text, not a whole entity.
    /// </summary>
    Task UpdateNoteAsync(int noteId, string text);

    Task<List<BusinessFollowUp>> GetFollowUpsAsync(int businessId);
    Task<BusinessFollowUp> AddFollowUpAsync(BusinessFollowUp followUp);
    /// <summary>
    /// The current time is passed in rather than read inside. take defaults to 20.
    /// </summary>
    Task<List<BusinessFollowUp>> GetOverdueFollowUpsAsync(DateTime utcNow, int take = 20,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The window is given by two UTC bounds, with the same default cap of 20 rows.
    /// </summary>
    Task<List<BusinessFollowUp>> GetUpcomingFollowUpsAsync(DateTime fromUtc, DateTime toUtc,
        int take = 20, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both bounds are nullable parameters.
    /// </summary>
    Task<List<BusinessFollowUp>> GetFollowUpsInRangeAsync(DateTime? fromUtc, DateTime? toUtc,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Completing and reopening work on the follow-up id alone.
    /// </summary>
    Task CompleteFollowUpAsync(int followUpId);
    Task ReopenFollowUpAsync(int followUpId);
    Task DeleteFollowUpAsync(int followUpId);
    /// <summary>
    /// Updates a follow-up from field values rather than from an entity object.
    /// </summary>
    Task UpdateFollowUpAsync(int followUpId, string type, string subject, string description, DateTime dueAt, string assignedTo);

    /// <summary>Most recent activities for a business.</summary>
    Task<List<BusinessActivity>> GetActivitiesAsync(int businessId, int count = 100);

    /// <summary>
    /// Searches the activity timeline using the given query.
    /// </summary>
    Task<List<BusinessActivity>> SearchActivitiesAsync(ActivityQuery query,
        CancellationToken cancellationToken = default);

    /// <summary>Aggregate counts for the activities overview.</summary>
    Task<ActivitySummary> GetActivitySummaryAsync(DateTime utcNow,
        CancellationToken cancellationToken = default);

    Task<BusinessActivity?> GetActivityAsync(int activityId,
        CancellationToken cancellationToken = default);
    Task<BusinessActivity> AddActivityAsync(BusinessActivity activity,
        CancellationToken cancellationToken = default);
    Task UpdateActivityAsync(BusinessActivity activity,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Activities and their attachments are deleted by id.
    /// </summary>
    Task DeleteActivityAsync(int activityId, CancellationToken cancellationToken = default);

    Task<ActivityAttachment> AddAttachmentAsync(ActivityAttachment attachment,
        CancellationToken cancellationToken = default);
    Task<List<ActivityAttachment>> GetAttachmentsAsync(int activityId,
        CancellationToken cancellationToken = default);
    Task DeleteAttachmentAsync(int attachmentId, CancellationToken cancellationToken = default);

    Task<ActivityReminder> AddReminderAsync(ActivityReminder reminder,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a UTC cutoff for the reminders to return.
    /// </summary>
    Task<List<ActivityReminder>> GetPendingRemindersAsync(DateTime dueBeforeUtc,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The sent time is supplied by the caller.
    /// </summary>
    Task MarkReminderSentAsync(int reminderId, DateTime sentAtUtc,
        CancellationToken cancellationToken = default);
}
