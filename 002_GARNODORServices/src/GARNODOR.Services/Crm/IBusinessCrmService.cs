/*
 * Declares the CRM operations on a business: notes, follow-ups with overdue, upcoming and
 * date-range queries, the activity timeline with search and a summary, and activity attachments
 * and reminders.
 */
using GARNODOR.Core.Entities;
using GARNODOR.Core.Crm;

namespace GARNODOR.Services.Crm;

public interface IBusinessCrmService
{
    Task<List<BusinessNote>> GetNotesAsync(int businessId);
    Task<BusinessNote> AddNoteAsync(int businessId, string text, string createdBy = "System");
    Task DeleteNoteAsync(int noteId, string deletedBy = "");
    Task UpdateNoteAsync(int noteId, string text, string updatedBy = "");

    Task<List<BusinessFollowUp>> GetFollowUpsAsync(int businessId);
    Task<BusinessFollowUp> AddFollowUpAsync(int businessId, string type, string subject, string description, DateTime dueAt, string assignedTo = "", string createdBy = "");
    /// <summary>
    /// take defaults to 20 and is passed to the repository unchanged. The current time is supplied
    /// by the caller rather than read from a clock.
    /// </summary>
    Task<List<BusinessFollowUp>> GetOverdueFollowUpsAsync(DateTime utcNow, int take = 20, CancellationToken cancellationToken = default);
    Task<List<BusinessFollowUp>> GetUpcomingFollowUpsAsync(DateTime fromUtc, DateTime toUtc, int take = 20, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both bounds are nullable and are passed to the repository as given.
    /// </summary>
    Task<List<BusinessFollowUp>> GetFollowUpsInRangeAsync(DateTime? fromUtc, DateTime? toUtc, CancellationToken cancellationToken = default);
    Task CompleteFollowUpAsync(int followUpId);
    Task ReopenFollowUpAsync(int followUpId);
    Task DeleteFollowUpAsync(int followUpId);
    Task UpdateFollowUpAsync(int businessId, int followUpId, string type, string subject, string description, DateTime dueAt, string assignedTo, string createdBy = "");

    Task<List<BusinessActivity>> GetActivitiesAsync(int businessId, int count = 100);
    Task<List<BusinessActivity>> SearchActivitiesAsync(ActivityQuery query, CancellationToken cancellationToken = default);
    Task<ActivitySummary> GetActivitySummaryAsync(DateTime utcNow, CancellationToken cancellationToken = default);
    /// <summary>
    /// Records an already completed activity. relatedOpportunityId ties the entry to an
    /// opportunity, as OpportunityService does with the id it saved.
    /// </summary>
    Task<BusinessActivity> RecordActivityAsync(int businessId, string type, string subject, string description, string createdBy = "System", int? relatedOpportunityId = null);

    /// <summary>
    /// Takes a fully built activity; the implementation validates it and fills defaults before
    /// storing it.
    /// </summary>
    Task<BusinessActivity> CreateActivityAsync(BusinessActivity activity, CancellationToken cancellationToken = default);
    Task CompleteActivityAsync(int activityId, string outcome = "", CancellationToken cancellationToken = default);
    Task DeleteActivityAsync(int activityId, CancellationToken cancellationToken = default);
    Task<ActivityAttachment> AddAttachmentAsync(ActivityAttachment attachment, CancellationToken cancellationToken = default);
    Task<List<ActivityAttachment>> GetAttachmentsAsync(int activityId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The default "InApp" here is a literal. A call made through this interface uses this default
    /// rather than the implementation's ActivityReminderTypes.InApp, because C# takes
    /// optional-parameter defaults from the static type.
    /// </summary>
    Task<ActivityReminder> AddReminderAsync(int activityId, DateTime reminderAtUtc, string reminderType = "InApp", CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns reminders due before the given UTC time; MarkReminderSentAsync stamps a reminder
    /// with the time it was sent.
    /// </summary>
    Task<List<ActivityReminder>> GetPendingRemindersAsync(DateTime dueBeforeUtc, CancellationToken cancellationToken = default);
    Task MarkReminderSentAsync(int reminderId, DateTime sentAtUtc, CancellationToken cancellationToken = default);
}
