namespace GARNODOR.Core.Entities;

/// <summary>A starter set of industry categories for the Industry dropdowns, organized by
/// trade / type of business so the right one is easy to find.</summary>
public static class IndustryCategories
{
    /// <summary>Grouped by trade, not alphabetized — the order is how people look for a category.</summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        // Home services
        "Heating & AC", "Plumbing", "Electrical", "Roofing", "Renovation", "Custom Home Building", "Construction", "Painting",
        "Carpet & Flooring", "Windows & Doors", "Kitchens & Woodworking", "Railings & Fences", "Garage Doors", "Glass & Mirror",
        "Blinds & Drapery", "Appliances", "Duct Cleaning", "Pest Control", "Moving", "Landscaping & Snow Removal", "Pool Service", "Water Treatment",
        // Security
        "Locksmith", "Security & Alarms", "Solar",
        // Auto service
        "Auto Tires", "Auto Glass", "Auto Electric", "Auto Sales", "Auto Repair",
        // Property & finance
        "Real Estate", "Mortgage", "Building Permits", "Home Inspection", "Appraisal", "Property Management", "Interior Design", "Architecture",
        // Professional services
        "Immigration", "Legal", "Paralegal", "Notary", "Translation",
        // Finance & accounting
        "Accounting & Tax", "Bookkeeping", "Insurance", "Financial Advisor", "Credit Consulting", "Bankruptcy", "Accident Claims",
        // Creative
        "Photography", "Videography", "DJ", "Entertainment",
        // Events & marketing
        "Event Planning", "Florist", "Catering", "Printing", "Advertising", "Graphic Design", "Web Design", "Web Development",
        // Learning & lifestyle
        "Travel", "Tutoring", "Music School", "Driving School", "Fitness", "Dietitian & Nutrition",
        // Retail & beauty
        "Beauty Salon", "Wellness", "Jewellery", "Boutique", "Retail",
    };

    /// <summary>The values already in use followed by the starters, trimmed and without case-insensitive
    /// duplicates, so saved data still displays.</summary>
    public static List<string> WithStarters(IEnumerable<string> used)
    {
        // Case-insensitive, so "plumbing" already in use suppresses the starter "Plumbing" and the
        // saved spelling is the one shown.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<string>();
        // Used values come first, so saved data keeps its spelling and position ahead of the
        // starter list.
        foreach (var name in used.Concat(All))
        {
            // Null and blank entries are dropped and comparison uses the trimmed text. " Solar "
            // then "solar" yield the single entry "Solar".
            var trimmed = (name ?? "").Trim();
            if (trimmed.Length > 0 && seen.Add(trimmed)) ordered.Add(trimmed);
        }
        return ordered;
    }
}
