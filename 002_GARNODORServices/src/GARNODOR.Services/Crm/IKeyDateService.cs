/*
 * Key-date storage for a business: listing, saving and deleting with the acting user's name, and
 * creating the reminders due on a given day, returning how many were made.
 */
using GARNODOR.Core.Entities;

namespace GARNODOR.Services.Crm;

public interface IKeyDateService
{
    Task<List<BusinessKeyDate>> GetForBusinessAsync(int businessId, CancellationToken cancellationToken = default);
    Task<BusinessKeyDate> SaveAsync(BusinessKeyDate keyDate, string savedBy = "", CancellationToken cancellationToken = default);
    Task DeleteAsync(BusinessKeyDate keyDate, string deletedBy = "", CancellationToken cancellationToken = default);
    Task<int> CreateDueRemindersAsync(DateTime today, CancellationToken cancellationToken = default);
}
