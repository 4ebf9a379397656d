/*
 * Edition names are matched case-insensitively after trimming and mapped back to the spelling
 * stored in All.
 */
namespace GARNODOR.Core.Licensing;

/// <summary>The known product editions.</summary>
public static class LicenseEditions
{
    public static readonly string[] All = ["Pro", "Cloud", "Advanced", "Ultra"];

    public static bool IsValid(string edition) =>
        !string.IsNullOrWhiteSpace(edition)
        && All.Any(e => string.Equals(e, edition.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Throws InvalidOperationException when nothing matches, so check IsValid first; unlike
    /// IsValid, it does not handle a null edition.
    /// </summary>
    public static string Normalize(string edition) =>
        All.First(e => string.Equals(e, edition.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Display name for an edition (GARNODOR-Pro, GARNODOR-Cloud, GARNODOR-Advanced, GARNODOR-Ultra).</summary>
    public static string DisplayName(string edition)
    {
        var trimmed = (edition ?? "").Trim();
        // Null, empty or whitespace input gives the bare product name.
        if (trimmed.Length == 0) return "GARNODOR";

        // Unknown text is kept as trimmed, so "pro" becomes "GARNODOR-Pro" and "Beta" becomes
        // "GARNODOR-Beta", while text already starting with the prefix is returned unchanged.
        var normalized = All.FirstOrDefault(e => string.Equals(e, trimmed, StringComparison.OrdinalIgnoreCase))
            ?? trimmed;
        return normalized.StartsWith("GARNODOR-", StringComparison.OrdinalIgnoreCase)
            ? normalized
            : "GARNODOR-" + normalized;
    }
}
