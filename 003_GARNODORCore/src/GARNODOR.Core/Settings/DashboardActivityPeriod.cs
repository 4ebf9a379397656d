namespace GARNODOR.Core.Settings;

/// <summary>
/// Dashboard "Recent Activity" trailing time window.
/// Value 0 means All (no cutoff). Positive values are whole years of history to include,
/// measured from 'now'.
/// </summary>
public static class DashboardActivityPeriod
{
    public const string AllLabel = "All";

    // value 0 = All (no date cutoff), otherwise the number of whole years of history to include.
    public static readonly IReadOnlyList<(string Label, int Years)> Options = new[]
    {
        (AllLabel, 0),
        ("1 year", 1),
        ("2 years", 2),
        ("5 years", 5),
        ("10 years", 10),
        ("25 years", 25)
    };

    public static IReadOnlyList<string> Labels { get; } =
        Options.Select(o => o.Label).ToList();

    /// <summary>
    /// Any value not in Options, e.g. 3 or -1, becomes 0 (All).
    /// </summary>
    public static int Normalize(int years) =>
        Options.Any(o => o.Years == years) ? years : 0;

    /// <summary>
    /// First cannot fail here because Normalize only returns a listed value.
    /// </summary>
    public static string ToLabel(int years) =>
        Options.First(o => o.Years == Normalize(years)).Label;

    /// <summary>
    /// A null or unmatched label yields the default tuple, whose Years is 0 (All).
    /// </summary>
    public static int FromLabel(string? label) =>
        Options.FirstOrDefault(o => string.Equals(o.Label, label, StringComparison.OrdinalIgnoreCase)).Years;

    public static string Describe(int years) =>
        Normalize(years) == 0 ? "All time" : "Last " + ToLabel(years);

    /// <summary>
    /// Subtracts whole calendar years; AddYears moves 29 February to 28 February in a non-leap
    /// target year.
    /// </summary>
    public static DateTime? CutoffUtc(int years, DateTime nowUtc) =>
        Normalize(years) == 0 ? null : nowUtc.AddYears(-Normalize(years));
}
