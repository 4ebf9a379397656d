namespace GARNODOR.Core.Entities;

/// <summary>
/// A date worth remembering for a business or person: a birthday, anniversary, renewal, or
/// anything else (<see cref="KeyDateLabels"/>).
/// </summary>
public class BusinessKeyDate
{
    public int Id { get; set; }
    public int BusinessId { get; set; }
    public string Label { get; set; } = "";

    /// <summary>The date; a yearly date saved without a year carries <see cref="KeyDateLabels.NoYear"/>.</summary>
    public DateTime Date { get; set; }

    public bool RepeatsYearly { get; set; }

    /// <summary>Days before the date a reminder is created; 0 means no reminder.</summary>
    public int RemindDaysBefore { get; set; }

    public string Notes { get; set; } = "";

    /// <summary>The occurrence the last reminder was created for.</summary>
    public DateTime? LastReminderFor { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
