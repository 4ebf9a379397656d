/*
 * Mutable row for a stale-businesses report, holding one business's identity, location, source,
 * CRM status and latest activity.
 */
namespace GARNODOR.Services.Reporting;

public sealed class StaleBusinessesRow
{
    public int BusinessId { get; set; }
    public string BusinessName { get; set; } = "";
    public string City { get; set; } = "";
    public string Province { get; set; } = "";
    public string Source { get; set; } = "";
    public string CrmStatus { get; set; } = "";
    /// <summary>
    /// Nullable, so a business with no recorded activity still fits.
    /// </summary>
    public DateTime? LastActivityAt { get; set; }
    public string LastActivityType { get; set; } = "";
    public int DaysSinceLastActivity { get; set; }
    public DateTime CreatedAt { get; set; }
}
