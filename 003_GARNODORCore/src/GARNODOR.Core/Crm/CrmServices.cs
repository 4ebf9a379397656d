using GARNODOR.Core.Entities;

namespace GARNODOR.Core.Crm;

/// <summary>Activity status values (PRD §21.3).</summary>
public static class ActivityStatuses
{
    public const string Planned = "Planned";
    public const string Open = "Open";
    public const string Completed = "Completed";
    public const string Cancelled = "Cancelled";
}
