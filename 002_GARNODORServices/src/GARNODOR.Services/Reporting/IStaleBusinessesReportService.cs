namespace GARNODOR.Services.Reporting;

/// <summary>
/// IDEA #18 — Read side for the "stale businesses" report.
/// </summary>
/// <remarks>
/// A business is "stale" when its newest activity is older than the
/// supplied threshold. Activity across four tables is considered:
///   · Calls (CallLogs)            → CallStartedAt
///   · Appointments                → StartUtc
///   · Bookings                    → CheckInDate/CheckOutDate (serialised TEXT)
///   · Leads                       → CreatedAt
/// A business without any of these is treated as "never had any activity."
/// </remarks>
public interface IStaleBusinessesReportService
{
    /// <summary>
    /// Returns one row per business whose latest activity is older than
    /// <paramref name="staleAfterDays"/> days, optionally filtered to a
    /// date window on the business's most recent activity.
    /// </summary>
    Task<IReadOnlyList<StaleBusinessesRow>> GetRowsAsync(
        DateTime? fromUtc,
        DateTime? toUtc,
        int staleAfterDays,
        CancellationToken cancellationToken = default);
}
