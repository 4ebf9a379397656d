using Microsoft.EntityFrameworkCore;

using GARNODOR.Core.Crm;
using GARNODOR.Core.Entities;

namespace GARNODOR.Data.Repositories;

/// <summary>
/// Key dates per business and the reminders they produce.
/// </summary>
public interface IKeyDateRepository
{
    Task<List<BusinessKeyDate>> GetForBusinessAsync(int businessId,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the saved key date.
    /// </summary>
    Task<BusinessKeyDate> SaveAsync(BusinessKeyDate keyDate,
        CancellationToken cancellationToken = default);
    Task DeleteAsync(int keyDateId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates follow-ups for key dates that are due on <paramref name="today"/>
    /// and returns the created follow-ups.
    /// </summary>
    Task<List<BusinessFollowUp>> CreateDueRemindersAsync(DateTime today,
        CancellationToken cancellationToken = default);
}
