using GARNODOR.Core.Settings;

namespace GARNODOR.Services.Settings;

/// <summary>
/// Decides whether the automatic daily backup is due. Kept separate and pure (no I/O, no
/// clock reads) so it is easy to unit test against specific times and edge cases.
/// </summary>
public static class BackupScheduleCalculator
{
    /// <param name="preferences">The current shared preferences.</param>
    /// <param name="nowLocal">The current local clock time.</param>
    /// <returns>
    /// True if automatic backup is enabled, <paramref name="nowLocal"/> has reached today's
    /// configured time, and it has not already run since that configured time today.
    /// </returns>
    /// <remarks>
    /// A backup that should have run at 9:00 AM but didn't because the app wasn't open — the
    /// machine was off, asleep overnight, or just hadn't been launched yet — is still due the
    /// next time this is checked, as long as that is still the same day AND still at or after
    /// the configured time. A new day counts as starting fresh: yesterday's "already ran" mark
    /// no longer blocks today's run.
    /// </remarks>
    public static bool IsDue(UserPreferences preferences, DateTime nowLocal)
    {
        if (!preferences.AutoBackupEnabled)
        {
            return false;
        }

        // Clamping keeps out-of-range stored values inside today, so 25 becomes 23 and -5 becomes
        // 0.
        int hour = Math.Clamp(preferences.AutoBackupHourOfDay, 0, 23);
        int minute = Math.Clamp(preferences.AutoBackupMinuteOfDay, 0, 59);
        DateTime configuredTime = nowLocal.Date
            .AddHours(hour)
            .AddMinutes(minute);

        if (nowLocal < configuredTime)
        {
            return false;
        }

        DateTime? lastRun = preferences.AutoBackupLastRunAtLocal;
        // Only a run at or after today's configured time blocks. A run at 8:30 against a 9:00
        // setting still leaves today's backup due.
        if (lastRun.HasValue && lastRun.Value.Date == nowLocal.Date && lastRun.Value >= configuredTime)
        {
            return false;
        }

        return true;
    }
}
