/*
 * Lists the six opportunity stage names in pipeline order.
 */
namespace GARNODOR.Core.Crm;

public static class OpportunityStages
{
    public const string Lead = "Lead";
    public const string Qualified = "Qualified";
    public const string Proposal = "Proposal";
    public const string Negotiation = "Negotiation";
    public const string Won = "Won";
    public const string Lost = "Lost";

    public static readonly IReadOnlyList<string> All =
        new[] { Lead, Qualified, Proposal, Negotiation, Won, Lost };

    /// <summary>
    /// Matching ignores case but not surrounding spaces, so " Won " is rejected, as are null and
    /// blank values.
    /// </summary>
    public static bool IsValid(string? value) =>
        !string.IsNullOrWhiteSpace(value) && All.Contains(value, StringComparer.OrdinalIgnoreCase);
}
