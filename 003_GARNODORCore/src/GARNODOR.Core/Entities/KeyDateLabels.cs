using System.Globalization;

namespace GARNODOR.Core.Entities;

/// <summary>
/// The rules for key dates: the suggested labels, when a date next falls, how many years it
/// marks, and how it is shown. A yearly date saved without a year carries <see cref="NoYear"/>.
/// </summary>
public static class KeyDateLabels
{
    /// <summary>The year stored for a yearly date whose year is unknown (a leap year, so Feb 29 fits).</summary>
    public const int NoYear = 4;

    public const string Other = "Other";

    public static IReadOnlyList<string> Suggestions { get; } = new[] { "Birthday", "Anniversary", "Renewal", Other };

    public static IReadOnlyList<string> MonthNames { get; } =
        CultureInfo.InvariantCulture.DateTimeFormat.MonthNames.Take(12).ToArray();

    private static readonly string[] DateFormats =
    {
        "yyyy-MM-dd", "yyyy/MM/dd", "yyyyMMdd", "M/d/yyyy", "MM/dd/yyyy", "d-MMM-yyyy", "d MMM yyyy",
        "MMM d, yyyy", "MMMM d, yyyy", "MMM d yyyy", "MMMM d yyyy"
    };

    public static bool IsSuggestion(string? label) =>
        Suggestions.Contains((label ?? "").Trim(), StringComparer.OrdinalIgnoreCase);

    public static bool IsOther(string? label) =>
        string.Equals((label ?? "").Trim(), Other, StringComparison.OrdinalIgnoreCase);

    /// <summary>Birthdays and anniversaries come back every year; a renewal is a single date.</summary>
    public static bool DefaultRepeatsYearly(string? label) =>
        (label ?? "").Trim().ToLowerInvariant() is "birthday" or "anniversary";

    /// <summary>The label shown for a key date: for "Other", its description.</summary>
    public static string DisplayLabel(string? label, string? notes)
    {
        var text = (label ?? "").Trim();
        if ((text.Length == 0 || IsOther(text)) && !string.IsNullOrWhiteSpace(notes))
        {
            return notes.Trim();
        }

        return text.Length == 0 ? Other : text;
    }

    public static bool HasYear(DateTime date) => date.Year != NoYear;

    /// <summary>"Mar 5, 1980", or "Mar 5" for a yearly date without a year.</summary>
    public static string Format(DateTime date) =>
        date.ToString(HasYear(date) ? "MMM d, yyyy" : "MMM d", CultureInfo.InvariantCulture);

    /// <summary>Reads a date as an import file writes it; blank or unreadable values give false.</summary>
    public static bool TryParseDate(string? value, out DateTime date)
    {
        date = default;
        var text = (value ?? "").Trim();
        if (text.Length == 0)
        {
            return false;
        }

        if (!DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date) &&
            !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date))
        {
            return false;
        }

        date = date.Date;
        return true;
    }

    /// <summary>
    /// The first occurrence on or after <paramref name="from"/>, or null when a single date has
    /// passed. A yearly Feb 29 falls on Feb 28 in other years.
    /// </summary>
    public static DateTime? NextOccurrence(DateTime date, bool repeatsYearly, DateTime from)
    {
        from = from.Date;
        if (!repeatsYearly || (HasYear(date) && date.Date >= from))
        {
            return date.Date >= from ? date.Date : null;
        }

        var next = OnYear(date, from.Year);
        return next >= from ? next : OnYear(date, from.Year + 1);
    }

    /// <summary>The years a yearly date with a known year marks at an occurrence (a birthday's age); else 0.</summary>
    public static int YearsAt(DateTime date, bool repeatsYearly, DateTime occurrence) =>
        repeatsYearly && HasYear(date) ? Math.Max(0, occurrence.Year - date.Year) : 0;

    /// <summary>
    /// The stored date for a yearly key date picked as month, day and optional year; null and an
    /// error when the parts don't make a date.
    /// </summary>
    public static DateTime? BuildYearlyDate(int month, int day, string? yearText, out string? error)
    {
        error = null;
        var year = NoYear;
        var text = (yearText ?? "").Trim();
        if (text.Length > 0 && (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out year) || year is < 1900 or > 9999))
        {
            error = "Enter the year as four digits, or leave it blank.";
            return null;
        }

        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
        {
            error = month is >= 1 and <= 12
                ? $"{MonthNames[month - 1]} {(year == NoYear ? "" : year + " ")}has no day {day}."
                : "Choose the month.";
            return null;
        }

        return new DateTime(year, month, day);
    }

    private static DateTime OnYear(DateTime date, int year) =>
        new(year, date.Month, Math.Min(date.Day, DateTime.DaysInMonth(year, date.Month)));
}
