/*
 * Three opportunity status names; IsValid accepts any of them ignoring case and rejects null,
 * blank or padded text.
 */
namespace GARNODOR.Core.Crm;

public static class OpportunityStatuses
{
    public const string Open = "Open";
    public const string Won = "Won";
    public const string Lost = "Lost";

    public static readonly IReadOnlyList<string> All = new[] { Open, Won, Lost };

    public static bool IsValid(string? value) =>
        !string.IsNullOrWhiteSpace(value) && All.Contains(value, StringComparer.OrdinalIgnoreCase);
}
