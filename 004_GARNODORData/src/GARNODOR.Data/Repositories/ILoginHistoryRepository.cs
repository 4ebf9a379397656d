using Microsoft.EntityFrameworkCore;

using GARNODOR.Core.Common;
using GARNODOR.Core.Entities;

namespace GARNODOR.Data.Repositories;

/// <summary>
/// Security audit trail for sign-in related events.
/// </summary>
public interface ILoginHistoryRepository
{
    /// <summary>
    /// Records a security event for the given user.
    /// </summary>
    Task RecordAsync(string username, string displayName, string eventType,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a page of audit rows.
    /// </summary>
    Task<PagedResult<LoginHistoryEntry>> GetPagedAsync(int pageNumber, int pageSize,
        CancellationToken cancellationToken = default);
}
