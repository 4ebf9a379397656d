/*
 * Defines four business status names and normalizes free text to one of them through CatalogMatch,
 * trying exact names before synonyms.
 */
namespace GARNODOR.Core.Crm;

/// <summary>Catalog of allowed business statuses with case-insensitive matching and
/// forgiving synonym normalization for imported data.</summary>
public static class BusinessStatusCatalog
{
    public const string Active = "Active";
    public const string Inactive = "Inactive";
    public const string Closed = "Closed";
    public const string Unknown = "Unknown";

    public static readonly IReadOnlyList<string> All = new[] { Active, Inactive, Closed, Unknown };

    /// <summary>
    /// Keys ignore case, and CatalogMatch first turns underscores and hyphens into spaces and
    /// collapses runs of spaces, so "Out_of-Business" becomes "Out of Business" and maps to Closed.
    /// </summary>
    private static readonly Dictionary<string, string> Synonyms =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["open"] = Active, ["operating"] = Active, ["in business"] = Active, ["current"] = Active,
            ["not active"] = Inactive, ["dormant"] = Inactive, ["paused"] = Inactive,
            ["out of business"] = Closed, ["closed down"] = Closed, ["dissolved"] = Closed,
            ["permanently closed"] = Closed,
            ["n/a"] = Unknown, ["na"] = Unknown, ["?"] = Unknown, ["not known"] = Unknown
        };

    /// <summary>
    /// When nothing matches, this returns false and status is an empty string.
    /// </summary>
    public static bool TryNormalize(string? value, out string status) =>
        CatalogMatch.TryMatch(value, All, Synonyms, out status);
}
