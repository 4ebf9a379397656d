/*
 * Background key-date reminder check with start, stop, an on-demand run and an event carrying the
 * number of reminders created.
 */
namespace GARNODOR.Services.Crm;

public interface IKeyDateReminderService
{
    event Action<int>? RemindersCreated;
    void Start();
    void Stop();
    Task<int> CheckNowAsync();
}
