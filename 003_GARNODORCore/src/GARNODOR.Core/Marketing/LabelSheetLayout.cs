namespace GARNODOR.Core.Marketing;

/// <summary>
/// A sticker sheet's grid geometry: page size, label size, margins, and gaps, all in inches.
/// The label print layout computes each cell's position from these values, so a new supplier
/// is one more entry rather than new code.
/// </summary>
public sealed class LabelSheetLayout
{
    public string Name { get; init; } = "";

    public int Columns { get; init; }

    public int Rows { get; init; }

    public double PageWidthInches { get; init; } = 8.5;

    public double PageHeightInches { get; init; } = 11;

    public double LabelWidthInches { get; init; }

    public double LabelHeightInches { get; init; }

    public double TopMarginInches { get; init; }

    public double LeftMarginInches { get; init; }

    public double HorizontalGapInches { get; init; }

    public double VerticalGapInches { get; init; }

    public int LabelsPerPage => Columns * Rows;

    /// <summary>
    /// Widths add up: 0.1875 + 3 × 2.625 + 2 × 0.125 + 0.1875 = 8.5; heights: 0.5 + 10 × 1.0 leaves
    /// 0.5 at the bottom of 11. Each read returns a new instance.
    /// </summary>
    public static LabelSheetLayout Avery5160 => new()
    {
        Name = "Avery 5160",
        Columns = 3,
        Rows = 10,
        LabelWidthInches = 2.625,
        LabelHeightInches = 1.0,
        TopMarginInches = 0.5,
        LeftMarginInches = 0.1875,
        HorizontalGapInches = 0.125,
        VerticalGapInches = 0
    };

    /// <summary>
    /// BuiltIn holds its own instance, distinct from the one each Avery5160 read returns.
    /// </summary>
    public static IReadOnlyList<LabelSheetLayout> BuiltIn { get; } = new[] { Avery5160 };

    public static LabelSheetLayout ByName(string name)
    {
        // An unknown name falls back to Avery 5160 rather than failing.
        return BuiltIn.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
               ?? Avery5160;
    }
}
