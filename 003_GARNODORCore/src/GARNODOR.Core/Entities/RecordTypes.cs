namespace GARNODOR.Core.Entities;

/// <summary>The kind of record — a business or an individual person.</summary>
public static class RecordTypes
{
    /// <summary>
    /// nameof keeps the stored strings equal to the constant names, "Business" and "Person".
    /// </summary>
    public const string Business = nameof(Business);
    public const string Person   = nameof(Person);

    public static readonly IReadOnlyList<string> All = new[] { Business, Person };

    public static bool IsPerson(string? recordType) =>
        string.Equals(recordType?.Trim(), Person, StringComparison.OrdinalIgnoreCase);

    /// <summary>Accept the common spellings a CSV/JSON source or a caller may hand us.</summary>
    public static string Normalize(string? value, string fallback = nameof(Business))
    {
        var key = (value ?? "").Trim();
        if (key.Length == 0) return fallback;
        // Matching is exact after trimming and lower-casing, so "Company Inc" or "p." gets the
        // fallback rather than a guess.
        return key.ToLowerInvariant() switch
        {
            "person" or "people" or "individual" or "client" or "consumer" or "personal" or "b2c" or "p" => Person,
            "business" or "company" or "organization" or "organisation" or "corporation" or "b2b" or "b" => Business,
            _ => fallback
        };
    }

    /// <summary>The first and last name joined by a space, skipping blank parts.</summary>
    public static string ComposeName(string? firstName, string? lastName) =>
        string.Join(" ", new[] { firstName?.Trim(), lastName?.Trim() }.Where(x => !string.IsNullOrEmpty(x)));

    /// <summary>Split a combined person name into first/last. Handles the list-style "Last, First";
    /// otherwise the first space-separated word becomes the first name and the rest the last name.</summary>
    public static (string First, string Last) SplitName(string? fullName)
    {
        var name = (fullName ?? "").Trim();
        if (name.Length == 0) return ("", "");
        int comma = name.IndexOf(',');
        // Only a comma after the first character means "Last, First": "Smith, Ann Marie" gives
        // ("Ann Marie", "Smith"). A leading comma takes the space path.
        if (comma > 0)
        {
            return (name[(comma + 1)..].Trim(), name[..comma].Trim());
        }
        // At most two parts, so "Ann Marie Smith" gives First "Ann" and Last "Marie Smith". Extra
        // spaces are trimmed away.
        var parts = name.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 1 ? (parts[0], "") : (parts[0], parts[1]);
    }
}
