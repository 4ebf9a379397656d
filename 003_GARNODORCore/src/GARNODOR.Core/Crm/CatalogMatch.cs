/*
 * Cleans up a raw value and resolves it against a catalog, first by exact name ignoring case, then
 * through the synonym table.
 */
namespace GARNODOR.Core.Crm;

/// <summary>Shared case-insensitive trim + synonym matching for the CRM catalogs.</summary>
internal static class CatalogMatch
{
    public static bool TryMatch(string? value, IReadOnlyList<string> all,
        IReadOnlyDictionary<string, string> synonyms, out string match)
    {
        // Replacing separators and splitting on spaces also trims and collapses runs: "
        // not_active " becomes "not active".
        var trimmed = string.Join(' ', (value ?? "").Replace('_', ' ').Replace('-', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
        match = "";
        if (trimmed.Length == 0) return false;
        foreach (var catalogValue in all)
            if (string.Equals(catalogValue, trimmed, StringComparison.OrdinalIgnoreCase)) { match = catalogValue; return true; }
        // Catalog names are checked first, so a synonym whose text equals a catalog name is never
        // reached.
        if (synonyms.TryGetValue(trimmed, out var mapped)) { match = mapped; return true; }
        return false;
    }
}
