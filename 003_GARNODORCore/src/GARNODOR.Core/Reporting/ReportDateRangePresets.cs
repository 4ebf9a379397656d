namespace GARNODOR.Core.Reporting;

/// <summary>
/// Reporting period presets offered by the reporting controls.
/// "All Time" is the default.
/// </summary>
public static class ReportDateRangePresets
{
    /// <summary>
    /// Resolve has no case for this text, so it falls to the default branch and gives no bounds.
    /// </summary>
    public const string AllTime = "All Time";

    /// <summary>Display order.</summary>
    public static readonly IReadOnlyList<string> Options = new[]
    {
        AllTime,
        "Last 30 Days",
        "Last 90 Days",
        "This Quarter",
        "This Year"
    };

    /// <summary>
    /// Resolves a preset to local bounds relative to <paramref name="today"/>; null means no
    /// restriction.
    /// </summary>
    public static (DateTime? LocalFrom, DateTime? LocalTo) Resolve(string? preset, DateTime today)
    {
        switch (preset)
        {
            case "Last 30 Days":
                // LocalTo is today itself; if passed to ToUtcBounds it extends to the end of
                // today, giving 31 calendar days in all.
                return (today.AddDays(-30), today);
            case "Last 90 Days":
                return (today.AddDays(-90), today);
            case "This Quarter":
                // Months 1-3 map to 1, 4-6 to 4, 7-9 to 7, 10-12 to 10; e.g. month 8: (7 / 3) * 3
                // + 1 = 7.
                var firstMonthOfQuarter = ((today.Month - 1) / 3) * 3 + 1;
                return (new DateTime(today.Year, firstMonthOfQuarter, 1), today);
            case "This Year":
                return (new DateTime(today.Year, 1, 1), today);
            default:
                // Null, "All Time" and any unrecognized string all mean no restriction.
                return (null, null);
        }
    }

    /// <summary>
    /// Short phrase naming a preset's period for empty-state and report copy, e.g.
    /// "the last 90 days". Falls back to "all-time data" for the default and any unrecognized value.
    /// </summary>
    public static string Describe(string? preset)
        => preset switch
        {
            "Last 30 Days" => "the last 30 days",
            "Last 90 Days" => "the last 90 days",
            "This Quarter" => "this quarter",
            "This Year" => "this year",
            _ => "all-time data"
        };
}
