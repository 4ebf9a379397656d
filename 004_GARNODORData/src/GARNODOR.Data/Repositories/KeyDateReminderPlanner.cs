using System.Globalization;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Licensing;

namespace GARNODOR.Data.Repositories;

/// <summary>
/// The pure planning rules behind key-date reminders. Given a key date and "today",
/// decides whether a reminder should exist and builds its Keep in Touch follow-up.
/// 
/// <para><see cref="BusinessKeyDate.LastReminderFor"/> records the occurrence the
/// reminder was created for, so the same occurrence is never reminded twice.</para>
/// </summary>
public static class KeyDateReminderPlanner
{
    /// <summary>
    /// The occurrence a reminder is due for, or <c>null</c> if none is.
    /// </summary>
    public static DateTime? DueOccurrence(BusinessKeyDate keyDate, DateTime today)
    {
        // Zero or a negative number of days means reminders are off for this date.
        if (keyDate.RemindDaysBefore <= 0)
        {
            return null;
        }

        today = today.Date;

        // Search from a few days back, so an occurrence that fell while the app was
        // closed still shows up, just labelled as overdue.
        var searchFrom = today.AddDays(-6);
        // Because the search starts six days back, an occurrence up to six days ago is still found
        // and reported as overdue.
        var occurrence = KeyDateLabels.NextOccurrence(keyDate.Date, keyDate.RepeatsYearly, searchFrom);
        if (occurrence is null)
        {
            // Single-occurrence date that has already fully passed. Nothing to remind.
            return null;
        }

        // With RemindDaysBefore 7 and today March 1, an occurrence on March 8 is due and one on
        // March 9 is not yet due.
        if (occurrence.Value > today.AddDays(keyDate.RemindDaysBefore))
        {
            return null; // comfortably outside the reminder window
        }

        // Only the date parts are compared, so a stored time of day cannot cause a repeat
        // reminder.
        if (keyDate.LastReminderFor?.Date == occurrence.Value)
        {
            return null; // this one was already created
        }

        return occurrence.Value;
    }

    /// <summary>
    /// The Keep in Touch item created for an occurrence.
    /// </summary>
    public static BusinessFollowUp BuildFollowUp(
        BusinessKeyDate keyDate,
        DateTime occurrence,
        string name,
        DateTime today)
    {
        var years = KeyDateLabels.YearsAt(keyDate.Date, keyDate.RepeatsYearly, occurrence);
        var label = KeyDateLabels.DisplayLabel(keyDate.Label, keyDate.Notes);
        var on = occurrence.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);
        // A positive year count is added in brackets, for example " (40)". Zero or less adds
        // nothing.
        var turning = years > 0 ? $" ({years})" : "";

        var subject = $"{label}: {name}{turning} on {on}";
        // Caps the subject at 250 characters and may cut a long name or label mid-word.
        if (subject.Length > 250)
        {
            subject = subject[..250];
        }

        // There are three cases: a past occurrence is overdue, one today is flagged as today, and
        // a later one shows the day count, for example "in 3 day(s)".
        var when = occurrence < today.Date
            ? $"This was on {on}, while {AppEditionInfo.ProductName} was closed."
            : occurrence == today.Date
                ? "This is today."
                : $"This is in {(occurrence - today.Date).Days} day(s), on {on}.";

        var description = $"Key date reminder: {label} for {name}. {when}";
        // Notes are appended on their own line unless the label counts as Other.
        if (!string.IsNullOrWhiteSpace(keyDate.Notes) && !KeyDateLabels.IsOther(keyDate.Label))
        {
            description += Environment.NewLine + keyDate.Notes.Trim();
        }

        // 9 am local on the day of the occurrence, stored as UTC.
        var dueAt = occurrence.Date.AddHours(9);
        // 9:00 is read in the machine's local zone and then converted, so at UTC+2 it is stored as
        // 07:00 UTC.
        dueAt = DateTime.SpecifyKind(dueAt, DateTimeKind.Local).ToUniversalTime();

        return new BusinessFollowUp
        {
            BusinessId = keyDate.BusinessId,
            KeyDateId = keyDate.Id,
            Type = "Reminder",
            Subject = subject,
            Description = description,
            DueAt = dueAt,
            Status = "Open",
            AssignedTo = "",
            CreatedAt = DateTime.UtcNow,
        };
    }
}
