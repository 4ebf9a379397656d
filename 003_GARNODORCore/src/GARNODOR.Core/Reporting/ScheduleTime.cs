namespace GARNODOR.Core.Reporting;

/// <summary>How often a scheduled export recurs (PRD §20.11).</summary>
public enum ScheduleFrequency
{
    /// <summary>
    /// Off is the zero value, so a default frequency means Off.
    /// </summary>
    Off,
    Daily,
    Weekly,
    Monthly,
}
