/*
 * Wraps the key-date repository and writes a CRM timeline entry after each save, delete and
 * reminder batch. A blank user name is recorded as System.
 */
using GARNODOR.Core.Entities;
using GARNODOR.Data.Repositories;

namespace GARNODOR.Services.Crm;

/// <summary>
/// Key-date persistence with CRM activity logging and creation of due reminders.
/// </summary>
public sealed class KeyDateService(IKeyDateRepository repository, IBusinessCrmService crmService) : IKeyDateService
{
    public Task<List<BusinessKeyDate>> GetForBusinessAsync(int businessId, CancellationToken cancellationToken = default) =>
        repository.GetForBusinessAsync(businessId, cancellationToken);

    public async Task<BusinessKeyDate> SaveAsync(BusinessKeyDate keyDate, string savedBy = "", CancellationToken cancellationToken = default)
    {
        // An Id of 0 marks a new key date. The flag is read before saving because the saved copy
        // is what the repository returns.
        var adding = keyDate.Id == 0;
        var saved = await repository.SaveAsync(keyDate, cancellationToken);
        // For example, a yearly date with a 7-day reminder produces the display label and
        // formatted date, then " (every year)", then ", reminder 7 day(s) before.". A
        // RemindDaysBefore of 0 or less ends the text with ", no reminder.".
        await crmService.RecordActivityAsync(
            saved.BusinessId, "Business Record",
            adding ? "Key date added" : "Key date updated",
            $"{KeyDateLabels.DisplayLabel(saved.Label, saved.Notes)}: {KeyDateLabels.Format(saved.Date)}"
            + (saved.RepeatsYearly ? " (every year)" : "")
            + (saved.RemindDaysBefore > 0 ? $", reminder {saved.RemindDaysBefore} day(s) before." : ", no reminder."),
            string.IsNullOrWhiteSpace(savedBy) ? "System" : savedBy);
        return saved;
    }

    public async Task DeleteAsync(BusinessKeyDate keyDate, string deletedBy = "", CancellationToken cancellationToken = default)
    {
        // The delete runs first. The activity then reads the business id, label and date from the
        // passed object, so that object must still hold them.
        await repository.DeleteAsync(keyDate.Id, cancellationToken);
        await crmService.RecordActivityAsync(
            keyDate.BusinessId, "Business Record",
            "Key date removed",
            $"{KeyDateLabels.DisplayLabel(keyDate.Label, keyDate.Notes)}: {KeyDateLabels.Format(keyDate.Date)}",
            string.IsNullOrWhiteSpace(deletedBy) ? "System" : deletedBy);
    }

    public async Task<int> CreateDueRemindersAsync(DateTime today, CancellationToken cancellationToken = default)
    {
        // The repository creates the reminder rows; this method only logs one activity for each
        // reminder it created.
        var created = await repository.CreateDueRemindersAsync(today, cancellationToken);

        foreach (var reminder in created)
        {
            try
            {
                await crmService.RecordActivityAsync(reminder.BusinessId, "Follow-up",
                    "Key date reminder created", reminder.Subject, "System");
            }
            catch
            {
                // The reminder row itself is committed; a failed activity entry must not fail the check.
            }
        }

        // Counts every reminder the repository created, whether or not its activity entry was
        // written.
        return created.Count;
    }
}
