/*
 * Holds one command-palette entry and ranks it against typed text by where that text appears. It
 * also runs the asynchronous action it was given when asked.
 */
namespace GARNODOR.App.ViewModels.Shell;

using System;
using System.Linq;
using System.Threading.Tasks;

public sealed class CommandPaletteItemViewModel
{
    private readonly Func<Task> executeAsync;

    public CommandPaletteItemViewModel(
        string title,
        string category,
        string description,
        string keywords,
        Func<Task> executeAsync,
        int basePriority = 0)
    {
        Title = title;
        Category = category;
        Description = description;
        Keywords = keywords;
        BasePriority = basePriority;
        this.executeAsync = executeAsync;
    }

    public string Title { get; }

    public string Category { get; }

    public string Description { get; }

    public string Keywords { get; }

    public int BasePriority { get; }

    /// <summary>
    /// A blank query returns BasePriority unchanged. Otherwise the trimmed query is tested against
    /// each tier in order, and the first tier that matches adds its bonus. For example, "open"
    /// against title "Open File" with base 10 gives 710. No match returns -1.
    /// </summary>
    public int Score(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return BasePriority;

        var value = query.Trim();

        if (Title.Equals(value, StringComparison.OrdinalIgnoreCase))
            return BasePriority + 1000;

        if (Title.StartsWith(value, StringComparison.OrdinalIgnoreCase))
            return BasePriority + 700;

        if (ContainsWholeWord(Title, value))
            return BasePriority + 500;

        if (Title.Contains(value, StringComparison.OrdinalIgnoreCase))
            return BasePriority + 350;

        if (Category.StartsWith(value, StringComparison.OrdinalIgnoreCase))
            return BasePriority + 220;

        if (Category.Contains(value, StringComparison.OrdinalIgnoreCase))
            return BasePriority + 160;

        if (Keywords.Contains(value, StringComparison.OrdinalIgnoreCase))
            return BasePriority + 120;

        if (Description.Contains(value, StringComparison.OrdinalIgnoreCase))
            return BasePriority + 80;

        return -1;
    }

    /// <summary>
    /// A negative BasePriority can make even a blank or matching query count as no match.
    /// </summary>
    public bool Matches(string query)
        => Score(query) >= 0;

    public Task ExecuteAsync()
        => executeAsync();

    /// <summary>
    /// Splits on spaces and the listed punctuation and drops empty pieces. A query that itself
    /// contains one of those separators can never match here.
    /// </summary>
    private static bool ContainsWholeWord(string source, string value)
        => source
            .Split(new[] { ' ', '-', '_', '/', '\\', '.', ',', ':', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(word => word.Equals(value, StringComparison.OrdinalIgnoreCase));
}
