/*
 * Wraps a BusinessCrmRepository so each CRM call for notes, follow-ups, activities, attachments
 * and reminders goes through DbContextAccessGate.RunAsync instead of reaching the inner repository
 * directly. Each public method puts its inner call in a lambda and hands it to one of the two
 * private RunAsync helpers, which add the calling method's name and pass both to the gate. The
 * inner call starts only when the gate invokes that delegate, and whatever task the gate returns
 * goes back to the caller as is. The only state is the inner repository.
 */
using GARNODOR.Core.Crm;
using GARNODOR.Core.Entities;

namespace GARNODOR.Data.Repositories;

public sealed class SerializedBusinessCrmRepository : IBusinessCrmRepository
{
    /// <summary>
    /// The concrete repository that performs each operation, typed as the class rather than
    /// IBusinessCrmRepository, so what this decorator delegates to is not the interface it
    /// implements itself.
    /// </summary>
    private readonly BusinessCrmRepository inner;

    public SerializedBusinessCrmRepository(BusinessCrmRepository inner) => this.inner = inner;

    /// <summary>
    /// Helper for operations with a result. The compiler fills callerName with the public method
    /// that calls it: a call from GetNotesAsync passes "GetNotesAsync", because the RunAsync call
    /// sits in that method's body and not inside the lambda.
    /// </summary>
    private static Task<T> RunAsync<T>(Func<Task<T>> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) =>
        DbContextAccessGate.RunAsync(operation, callerName);

    /// <summary>
    /// Helper for operations with no result, such as DeleteNoteAsync. A lambda returning
    /// Task&lt;T&gt; binds to the generic helper instead, because Func&lt;Task&lt;T&gt;&gt; is the
    /// more specific match.
    /// </summary>
    private static Task RunAsync(Func<Task> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) =>
        DbContextAccessGate.RunAsync(operation, callerName);

    public Task<List<BusinessNote>> GetNotesAsync(int businessId) =>
        RunAsync(() => inner.GetNotesAsync(businessId));

    public Task<BusinessNote> GetNoteByIdAsync(int noteId) =>
        RunAsync(() => inner.GetNoteByIdAsync(noteId));

    public Task<BusinessNote> AddNoteAsync(BusinessNote note) =>
        RunAsync(() => inner.AddNoteAsync(note));

    public Task DeleteNoteAsync(int noteId) =>
        RunAsync(() => inner.DeleteNoteAsync(noteId));

    public Task UpdateNoteAsync(int noteId, string text) =>
        RunAsync(() => inner.UpdateNoteAsync(noteId, text));

    public Task<List<BusinessFollowUp>> GetFollowUpsAsync(int businessId) =>
        RunAsync(() => inner.GetFollowUpsAsync(businessId));

    public Task<BusinessFollowUp> AddFollowUpAsync(BusinessFollowUp followUp) =>
        RunAsync(() => inner.AddFollowUpAsync(followUp));

    /// <summary>
    /// The defaults here (take 20 and an empty token) are the ones that take effect, because every
    /// argument is passed to the inner call explicitly. The token goes only to the inner method and
    /// not to the gate, so it reaches the operation only once the gate runs the delegate.
    /// </summary>
    public Task<List<BusinessFollowUp>> GetOverdueFollowUpsAsync(DateTime utcNow, int take = 20, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.GetOverdueFollowUpsAsync(utcNow, take, cancellationToken));

    public Task<List<BusinessFollowUp>> GetUpcomingFollowUpsAsync(DateTime fromUtc, DateTime toUtc, int take = 20, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.GetUpcomingFollowUpsAsync(fromUtc, toUtc, take, cancellationToken));

    public Task<List<BusinessFollowUp>> GetFollowUpsInRangeAsync(DateTime? fromUtc, DateTime? toUtc, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.GetFollowUpsInRangeAsync(fromUtc, toUtc, cancellationToken));

    public Task CompleteFollowUpAsync(int followUpId) =>
        RunAsync(() => inner.CompleteFollowUpAsync(followUpId));

    public Task ReopenFollowUpAsync(int followUpId) =>
        RunAsync(() => inner.ReopenFollowUpAsync(followUpId));

    public Task DeleteFollowUpAsync(int followUpId) =>
        RunAsync(() => inner.DeleteFollowUpAsync(followUpId));

    /// <summary>
    /// The lambda captures all six arguments and passes them along unchanged, and this layer does
    /// no checking of its own.
    /// </summary>
    public Task UpdateFollowUpAsync(int followUpId, string type, string subject, string description, DateTime dueAt, string assignedTo) =>
        RunAsync(() => inner.UpdateFollowUpAsync(followUpId, type, subject, description, dueAt, assignedTo));

    /// <summary>
    /// A call with no count sends 100 to the inner repository, taken from this declaration.
    /// </summary>
    public Task<List<BusinessActivity>> GetActivitiesAsync(int businessId, int count = 100) =>
        RunAsync(() => inner.GetActivitiesAsync(businessId, count));

    public Task<List<BusinessActivity>> SearchActivitiesAsync(ActivityQuery query, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.SearchActivitiesAsync(query, cancellationToken));

    public Task<ActivitySummary> GetActivitySummaryAsync(DateTime utcNow, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.GetActivitySummaryAsync(utcNow, cancellationToken));

    public Task<BusinessActivity?> GetActivityAsync(int activityId, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.GetActivityAsync(activityId, cancellationToken));

    public Task<BusinessActivity> AddActivityAsync(BusinessActivity activity, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.AddActivityAsync(activity, cancellationToken));

    public Task UpdateActivityAsync(BusinessActivity activity, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.UpdateActivityAsync(activity, cancellationToken));

    public Task DeleteActivityAsync(int activityId, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.DeleteActivityAsync(activityId, cancellationToken));

    public Task<ActivityAttachment> AddAttachmentAsync(ActivityAttachment attachment, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.AddAttachmentAsync(attachment, cancellationToken));

    public Task<List<ActivityAttachment>> GetAttachmentsAsync(int activityId, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.GetAttachmentsAsync(activityId, cancellationToken));

    public Task DeleteAttachmentAsync(int attachmentId, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.DeleteAttachmentAsync(attachmentId, cancellationToken));

    public Task<ActivityReminder> AddReminderAsync(ActivityReminder reminder, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.AddReminderAsync(reminder, cancellationToken));

    public Task<List<ActivityReminder>> GetPendingRemindersAsync(DateTime dueBeforeUtc, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.GetPendingRemindersAsync(dueBeforeUtc, cancellationToken));

    public Task MarkReminderSentAsync(int reminderId, DateTime sentAtUtc, CancellationToken cancellationToken = default) =>
        RunAsync(() => inner.MarkReminderSentAsync(reminderId, sentAtUtc, cancellationToken));
}
