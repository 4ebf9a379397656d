using System.ComponentModel;
using GARNODOR.Core.Settings;

namespace GARNODOR.Core.Crm;

/// <summary>
/// The display labels for the six opportunity stages and which of them are hidden. A label is caption only:
/// the stored stage value is always the canonical name. A hidden stage is left out of the stage menus.
/// </summary>
public sealed class OpportunityStageLabels : INotifyPropertyChanged
{
    public const int MaxLength = 30;
    /// <summary>
    /// The one shared instance. The constructor is private and only Apply replaces the labels and
    /// hidden set.
    /// </summary>
    public static OpportunityStageLabels Current { get; } = new();

    /// <summary>
    /// Keyed case-insensitively by canonical stage and always holding all six, because Apply
    /// rebuilds it from Defaults. All indexes it without a check and relies on that.
    /// </summary>
    private Dictionary<string, string> labels = Defaults();
    private HashSet<string> hidden = new(StringComparer.OrdinalIgnoreCase);

    private OpportunityStageLabels() { }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The current label for a stage; a blank or unknown stage is returned as given.
    /// </summary>
    public string Label(string? stage)
    {
        if (string.IsNullOrWhiteSpace(stage)) return stage ?? "";
        // Lookup trims the stage, but an unknown stage comes back untrimmed, as given.
        return labels.TryGetValue(stage.Trim(), out var text) ? text : stage;
    }

    /// <summary>All six, in canonical order, with their current labels — for the renaming editor.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> All =>
        OpportunityStages.All.Select(stage => new KeyValuePair<string, string>(stage, labels[stage])).ToList();

    /// <summary>
    /// True unless the user has hidden the stage.
    /// </summary>
    public bool IsVisible(string? stage) => stage is null || !hidden.Contains(stage.Trim());

    /// <summary>What the stage menus offer — the six, minus anything the user hid.</summary>
    public IReadOnlyList<string> VisibleStages =>
        OpportunityStages.All.Where(IsVisible).ToList();

    /// <summary>
    /// The stage choices an editor offers: Won and Lost, every visible open stage, plus the deal's current stage
    /// even if hidden, so a deal already in a hidden stage stays movable.
    /// </summary>
    public IReadOnlyList<string> EditorStages(string? currentStage) =>
        OpportunityStages.All.Where(stage => !IsOpenStage(stage) || IsVisible(stage) ||
            string.Equals(stage, currentStage?.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Where a brand-new opportunity starts — the first visible open stage, or Lead if none is visible.
    /// </summary>
    public string DefaultNewStage =>
        OpportunityStages.All.FirstOrDefault(stage => IsOpenStage(stage) && IsVisible(stage)) ?? OpportunityStages.Lead;

    /// <summary>True for every stage except Won and Lost.</summary>
    public static bool IsOpenStage(string? stage) =>
        !string.Equals(stage, OpportunityStages.Won, StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(stage, OpportunityStages.Lost, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// At least one open stage has to stay visible, so a new opportunity has somewhere to start.
    /// <para>Returns the message to show when that rule is broken, or null when the hidden set is acceptable.</para>
    /// </summary>
    public static string? ValidateHidden(IEnumerable<string> hiddenStages)
    {
        // Duplicates and case differences in the input collapse here.
        var set = new HashSet<string>(hiddenStages, StringComparer.OrdinalIgnoreCase);
        // Only the four open stages count, so hiding just Won and Lost always passes.
        bool anyVisible = OpportunityStages.All.Any(stage => IsOpenStage(stage) && !set.Contains(stage));
        return anyVisible
            ? null
            : "At least one of the first four stages has to stay visible, so new opportunities have somewhere to start.";
    }

    /// <summary>
    /// Replace all six labels and which stages are hidden. Keys are matched case-insensitively to the canonical
    /// stages; unknown entries are ignored and missing ones keep their defaults. If the hidden set would hide every
    /// open stage, all open stages are shown again.
    /// </summary>
    public void Apply(IReadOnlyDictionary<string, string>? custom, IEnumerable<string>? hiddenStages = null)
    {
        // Built from defaults every time, so a stage left out of custom goes back to its own name
        // rather than keeping an earlier label.
        var next = Defaults();
        if (custom is not null)
            foreach (var pair in custom)
            {
                // Custom keys are matched without trimming, unlike the hidden stages below.
                var stage = OpportunityStages.All.FirstOrDefault(s => string.Equals(s, pair.Key, StringComparison.OrdinalIgnoreCase));
                if (stage is not null) next[stage] = Normalize(pair.Value, stage);
            }
        // Replaced as a whole dictionary, not edited in place.
        labels = next;

        var hiddenSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var stage in hiddenStages ?? Array.Empty<string>())
        {
            var canonical = OpportunityStages.All.FirstOrDefault(s => string.Equals(s, stage?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (canonical is not null) hiddenSet.Add(canonical);
        }
        // Hiding {Lead, Qualified, Proposal, Negotiation, Won} leaves only {Won} hidden. The open
        // stages come back, and Won or Lost stay hidden if asked.
        if (ValidateHidden(hiddenSet) is not null)
            hiddenSet.RemoveWhere(IsOpenStage);
        hidden = hiddenSet;

        // Raised only after both fields are replaced, so handlers read the new state. "Item[]" is
        // the conventional name for an indexer change.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibleStages)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(All)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    // Same normalization rule as the custom field labels.
    public static string Normalize(string? label, string stage) => CustomFieldLabels.Normalize(label, stage);

    /// <summary>
    /// An entry is kept only when its normalized label differs from the stage name by ordinal
    /// comparison. A label that differs only in case is still stored.
    /// </summary>
    public static Dictionary<string, string> ToStored(IEnumerable<KeyValuePair<string, string>> names)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in names)
        {
            var label = Normalize(pair.Value, pair.Key);
            if (!string.Equals(label, pair.Key, StringComparison.Ordinal)) result[pair.Key] = label;
        }
        return result;
    }

    /// <summary>The first label used twice, ignoring case and surrounding spaces, or null.</summary>
    public static string? FindDuplicate(IEnumerable<string> names) =>
        names.GroupBy(n => n.Trim(), StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1)?.Key;

    /// <summary>
    /// Each stage labelled with its own name.
    /// </summary>
    private static Dictionary<string, string> Defaults() => OpportunityStages.All
        .ToDictionary(stage => stage, stage => stage, StringComparer.OrdinalIgnoreCase);
}
