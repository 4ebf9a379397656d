/*
 * Decides whether a report schedule should fire at a given local time, and renders a schedule as a
 * readable sentence. IsDue runs its checks in order: schedule enabled, cutoff hour reached,
 * scheduled day, then not already run since today's cutoff.
 */
using GARNODOR.Core.Reporting;

namespace GARNODOR.Services.Reporting;

/// <summary>
/// Decides whether a <see cref="ReportSchedule"/> is due to run.
/// </summary>
public static class ReportScheduleCalculator
{
    /// <summary>The days a monthly schedule can name; a day past the month's end runs on its last day.</summary>
    public const int MinDayOfMonth = 1;

    public const int MaxDayOfMonth = 31;

    /// <summary>
    /// The hour is clamped to 0–23, so 25 is treated as 23. Monthly days past the month's end fall
    /// on its last day: day 31 in a 30-day month matches the 30th.
    /// </summary>
    public static bool IsDue(ReportSchedule schedule, DateTime nowLocal)
    {
        if (schedule.Frequency == ScheduleFrequency.Disabled)
        {
            return false;
        }

        int hour = Math.Clamp(schedule.HourOfDay, 0, 23);
        DateTime todayAtCutoff = nowLocal.Date.AddHours(hour);
        if (nowLocal < todayAtCutoff)
        {
            return false;
        }

        bool isScheduledDay = schedule.Frequency switch
        {
            ScheduleFrequency.Daily => true,
            ScheduleFrequency.Weekly => nowLocal.DayOfWeek == schedule.DayOfWeek,
            ScheduleFrequency.Monthly => nowLocal.Day == Math.Min(
                schedule.DayOfMonth,
                DateTime.DaysInMonth(nowLocal.Year, nowLocal.Month)),
            _ => false
        };
        if (!isScheduledDay)
        {
            return false;
        }

        // This stops a second send on the same day. A last run earlier today but before the cutoff
        // does not block the run.
        if (schedule.LastRunAtLocal is { } lastRun && lastRun.Date == nowLocal.Date && lastRun >= todayAtCutoff)
        {
            return false;
        }

        return true;
    }

    public static string Describe(ReportSchedule schedule)
    {
        if (schedule.Frequency == ScheduleFrequency.Disabled)
        {
            return "Not scheduled.";
        }

        int hour = Math.Clamp(schedule.HourOfDay, 0, 23);
        // Today's date is used only to format the clamped hour; for example, 14 formats as "2:00
        // PM".
        string cutoff = DateTime.Today.AddHours(hour).ToString("h:mm tt");
        string range = ReportDateRangePresets.Describe(schedule.DateRangePreset);

        return schedule.Frequency switch
        {
            ScheduleFrequency.Daily => $"Sends daily at {cutoff}, covering {range}.",
            ScheduleFrequency.Weekly => $"Sends every {schedule.DayOfWeek} at {cutoff}, covering {range}.",
            ScheduleFrequency.Monthly => $"Sends monthly on day {schedule.DayOfMonth} at {cutoff}, covering {range}.",
            _ => "Not scheduled."
        };
    }
}
