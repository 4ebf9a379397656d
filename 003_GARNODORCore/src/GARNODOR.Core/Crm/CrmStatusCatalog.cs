/*
 * Defines seven CRM pipeline status names in All and normalizes imported text to one of them
 * through CatalogMatch, checking exact names before this synonym table.
 */
namespace GARNODOR.Core.Crm;

/// <summary>Catalog of allowed CRM (customer/pipeline) statuses with case-insensitive
/// matching and forgiving synonym normalization for imported data.</summary>
public static class CrmStatusCatalog
{
    public const string New = "New";
    public const string Prospect = "Prospect";
    public const string Contacted = "Contacted";
    public const string Qualified = "Qualified";
    public const string Customer = "Customer";
    public const string NotInterested = "Not Interested";
    public const string Archived = "Archived";

    public static readonly IReadOnlyList<string> All =
        new[] { New, Prospect, Contacted, Qualified, Customer, NotInterested, Archived };

    /// <summary>
    /// CatalogMatch turns hyphens and underscores into spaces before lookup, so "not-interested"
    /// already matches the catalog name directly, while the run-together "notinterested" needs its
    /// own entry; "inactive" maps to Archived here, whereas BusinessStatusCatalog has Inactive as
    /// its own status.
    /// </summary>
    private static readonly Dictionary<string, string> Synonyms =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["lead"] = New, ["new lead"] = New, ["fresh"] = New,
            ["prospects"] = Prospect, ["prospective"] = Prospect, ["potential"] = Prospect,
            ["in contact"] = Contacted, ["reached out"] = Contacted, ["called"] = Contacted, ["emailed"] = Contacted,
            ["qualified lead"] = Qualified, ["hot"] = Qualified, ["interested"] = Qualified,
            ["customers"] = Customer, ["client"] = Customer, ["clients"] = Customer, ["won"] = Customer, ["active client"] = Customer,
            ["notinterested"] = NotInterested, ["not a fit"] = NotInterested, ["lost"] = NotInterested,
            ["do not contact"] = NotInterested, ["dnc"] = NotInterested, ["declined"] = NotInterested,
            ["archive"] = Archived, ["inactive"] = Archived, ["old"] = Archived
        };

    /// <summary>
    /// For example " Reached_Out " becomes "Reached Out", finds no catalog name, and maps to
    /// Contacted.
    /// </summary>
    public static bool TryNormalize(string? value, out string status) =>
        CatalogMatch.TryMatch(value, All, Synonyms, out status);
}
