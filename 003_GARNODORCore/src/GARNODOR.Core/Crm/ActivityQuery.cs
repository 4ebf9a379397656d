/*
 * Holds optional activity filters, each nullable so an unset filter differs from a set one; Take
 * defaults to 100.
 */
namespace GARNODOR.Core.Crm;

public sealed class ActivityQuery
{
    public int? BusinessId { get; init; }
    public string? Type { get; init; }
    public string? Status { get; init; }
    public string? AssignedUser { get; init; }
    public DateTime? FromUtc { get; init; }
    public DateTime? ToUtc { get; init; }
    public bool? DueOnly { get; init; }
    public bool? OverdueOnly { get; init; }
    public int Take { get; init; } = 100;
}
