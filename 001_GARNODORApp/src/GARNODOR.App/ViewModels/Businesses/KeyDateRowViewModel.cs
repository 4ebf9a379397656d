/*
 * Computes the next occurrence and the day count once at construction from the supplied today. The
 * display strings are then derived from those values and the underlying key date through
 * KeyDateLabels.
 */
using System;



using GARNODOR.Core.Entities;



namespace GARNODOR.App.ViewModels.Businesses;



/// <summary>

/// A business key date with its next occurrence and years-at computed against today.

/// </summary>

public sealed class KeyDateRowViewModel
{
    public KeyDateRowViewModel(BusinessKeyDate keyDate, DateTime today)
    {
        KeyDate = keyDate;
        Next = KeyDateLabels.NextOccurrence(keyDate.Date, keyDate.RepeatsYearly, today);
        // Measuring from midnight of today keeps the count whole, so a next occurrence two days
        // ahead gives 2; with no next occurrence the count stays null.
        DaysUntil = Next.HasValue ? (int)(Next.Value - today.Date).TotalDays : null;
    }



    public BusinessKeyDate KeyDate { get; }



    public DateTime? Next { get; }



    public int? DaysUntil { get; }



    public string Label

    {

        get => KeyDateLabels.DisplayLabel(KeyDate.Label, KeyDate.Notes);

    }



    public string Description

    {

        get => KeyDateLabels.IsOther(KeyDate.Label) ? "" : KeyDate.Notes;

    }



    public string DateDisplay => KeyDateLabels.Format(KeyDate.Date);



    public string RepeatsDisplay => KeyDate.RepeatsYearly ? "Every year" : "Once";



    public string NextDisplay

    {

        get

        {

            if (Next is not DateTime next)

            {

                return "Passed";

            }



            var years = KeyDateLabels.YearsAt(KeyDate.Date, KeyDate.RepeatsYearly, next);

            var days = DaysUntil switch

            {

                0 => "today",

                1 => "tomorrow",

                _ => $"in {DaysUntil} days"

            };



            // The year count is appended only when positive, so the text ends like "(tomorrow, 5
            // yrs)" or just "(today)".
            return $"{next:MMM d, yyyy} ({days}{(years > 0 ? $", {years} yrs" : string.Empty)})";

        }

    }



    /// <summary>
    /// Zero or negative reminder days read as no reminder.
    /// </summary>
    public string ReminderDisplay => KeyDate.RemindDaysBefore > 0

        ? $"{KeyDate.RemindDaysBefore} day(s) before"

        : "No reminder";

}
