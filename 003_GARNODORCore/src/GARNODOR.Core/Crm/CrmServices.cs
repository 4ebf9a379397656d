using GARNODOR.Core.Entities;

namespace GARNODOR.Core.Crm;

/// <summary>Activity status values (PRD §21.3).</summary>
public static class ActivityStatuses
{
    /// <summary>
    /// These are plain case-sensitive strings. A changed spelling no longer equals values written
    /// under the old one.
    /// </summary>
    public const string Planned = "Planned";
    public const string Open = "Open";
    public const string Completed = "Completed";
    public const string Cancelled = "Cancelled";
}

/// <summary>Follow-up type values; the profile offers Call, Email, Meeting, Task and Reminder.</summary>
public static class FollowUpTypes
{
    public const string Call = "Call";
    public const string Email = "Email";
    public const string Meeting = "Meeting";
    public const string Task = "Task";
    public const string Reminder = "Reminder";
}

/// <summary>Activity priority values.</summary>
public static class ActivityPriorities
{
    public const string Low = "Low";
    public const string Normal = "Normal";
    public const string High = "High";
}

/// <summary>How an activity reminder is delivered.</summary>
public static class ActivityReminderTypes
{
    /// <summary>
    /// InApp is the only delivery type defined here.
    /// </summary>
    public const string InApp = "InApp";
}
