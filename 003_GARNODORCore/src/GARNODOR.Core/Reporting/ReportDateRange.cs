namespace GARNODOR.Core.Reporting;

/// <summary>GARNODOR date/time policy: storage is UTC; calendar filters are local,
/// half-open, and independent of UI control timestamps.
/// Reporting filters should reach this helper as DAY DATES (TimeOfDay = 0), and
/// it normalizes defensively anyway — a time-of-day never influences the bounds.
/// </summary>
public static class ReportDateRange
{
    /// <summary>
    /// Converts a chosen DATE range into half-open UTC bounds: [from 00:00 local, day after to 00:00 local).
    /// </summary>
    public static (DateTime? FromUtc, DateTime? ToUtc) ToUtcBounds(DateTime? fromDay, DateTime? toDay)
    {
        // Both ends go through LocalDayStartToUtc, so any time of day on either input is dropped
        // before conversion.
        DateTime? from = fromDay.HasValue ? LocalDayStartToUtc(fromDay.Value) : null;
        // The upper bound is exclusive: toDay is moved to the next local midnight, so all of toDay
        // is included.
        DateTime? to = toDay.HasValue ? LocalDayStartToUtc(toDay.Value.Date.AddDays(1)) : null;
        return (from, to);
    }

    /// <summary>
    /// SpecifyKind(Local) is needed because ToUniversalTime leaves a Utc value unchanged and would
    /// skip the local offset.
    /// </summary>
    private static DateTime LocalDayStartToUtc(DateTime day)
        => DateTime.SpecifyKind(day.Date, DateTimeKind.Local).ToUniversalTime();
}
