/*
 * Forwards IKeyDateRepository calls to a KeyDateRepository by passing a deferred lambda straight
 * to DbContextAccessGate.RunAsync.
 */
using GARNODOR.Core.Entities;

namespace GARNODOR.Data.Repositories;

public sealed class SerializedKeyDateRepository(KeyDateRepository inner) : IKeyDateRepository
{
        /// <summary>
        /// These calls skip a private CallerMemberName helper, so this code supplies no caller name
        /// and the gate gets whatever its own defaults or overloads provide.
        /// </summary>
        public Task<List<BusinessKeyDate>> GetForBusinessAsync(int businessId, CancellationToken cancellationToken = default) => DbContextAccessGate.RunAsync(() => inner.GetForBusinessAsync(businessId, cancellationToken));
        public Task<BusinessKeyDate> SaveAsync(BusinessKeyDate keyDate, CancellationToken cancellationToken = default) => DbContextAccessGate.RunAsync(() => inner.SaveAsync(keyDate, cancellationToken));
        public Task DeleteAsync(int keyDateId, CancellationToken cancellationToken = default) => DbContextAccessGate.RunAsync(() => inner.DeleteAsync(keyDateId, cancellationToken));
        public Task<List<BusinessFollowUp>> CreateDueRemindersAsync(DateTime today, CancellationToken cancellationToken = default) => DbContextAccessGate.RunAsync(() => inner.CreateDueRemindersAsync(today, cancellationToken));
}
