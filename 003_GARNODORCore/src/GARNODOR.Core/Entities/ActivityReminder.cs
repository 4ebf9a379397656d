using GARNODOR.Core.Crm;

namespace GARNODOR.Core.Entities;

/// <summary>A reminder for an activity, shown when <see cref="ReminderAt"/> comes.</summary>
public class ActivityReminder
{
    public int Id { get; set; }
    public int ActivityId { get; set; }
    public DateTime ReminderAt { get; set; }
    public string ReminderType { get; set; } = ActivityReminderTypes.InApp;
    public bool IsSent { get; set; }
    public DateTime? SentAt { get; set; }
}
