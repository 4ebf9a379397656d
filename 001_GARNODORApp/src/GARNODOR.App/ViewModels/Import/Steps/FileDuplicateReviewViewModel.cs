/*
 * Finds rows in an imported record set that share a normalized phone, email, website, or business
 * name plus city, and lets a reviewer mark each row Import or Skip, or leave it Undecided.
 * ComputeDuplicateItems builds the rows without touching bound collections. ApplyDuplicateItems
 * then subscribes to each row's change notifications, fills Duplicates and resets the pager, whose
 * Changed event refills PagedDuplicates with the current page. Bulk commands go through SetAll and
 * single edits through OnItemPropertyChanged; both refresh the summary counts and raise
 * DecisionsChanged. The syncingDecisions flag stops their own writes from re-entering the per-row
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using GARNODOR.App.Collections;
using GARNODOR.App.Commands;
using GARNODOR.Core.Importing.Records;

namespace GARNODOR.App.ViewModels.Import.Steps;

/// <summary>
/// One row of a within-file duplicate group. The reviewer must choose what to do with
/// every row; until then it is treated as "Undecided" and imported (the default).
/// </summary>
public class FileDuplicateItemViewModel : ViewModelBase
{
    /// <summary>
    /// These exact strings are both the stored Decision values and the entries of DecisionOptions,
    /// so every comparison in the review relies on them staying identical.
    /// </summary>
    public const string Undecided = "Undecided";
    public const string Import = "Import";
    public const string Skip = "Skip";

    public static IReadOnlyList<string> DecisionOptions { get; } = new[] { Undecided, Import, Skip };

    private string decision = Undecided;

    public string GroupKey { get; set; } = "";
    public string MatchType { get; set; } = "";
    /// <summary>
    /// Taken from the record's SourceRowNumber; one source row can appear in several groups when it
    /// matches on more than one field, and this number is what links those items together.
    /// </summary>
    public int RowNumber { get; set; }
    public string BusinessName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Website { get; set; } = "";
    public string City { get; set; } = "";

    /// <summary>Undecided (default, imports), Import, or Skip.</summary>
    public string Decision
    {
        get => decision;
        set => SetProperty(ref decision, value);
    }
}

/// <summary>
/// Review step for duplicates found *inside the uploaded file* itself.
/// </summary>
public class FileDuplicateReviewViewModel : ViewModelBase
{
    /// <summary>
    /// True while this class is itself writing Decision values, so OnItemPropertyChanged ignores
    /// those writes instead of propagating them again.
    /// </summary>
    private bool syncingDecisions;
    private string statusMessage = "File duplicate review not started.";

    public FileDuplicateReviewViewModel()
    {
        MarkAllCreateNewCommand = new RelayCommand(_ => MarkAllCreateNew());
        KeepFirstSkipOthersCommand = new RelayCommand(_ => KeepFirstSkipOthers());
        ClearDecisionsCommand = new RelayCommand(_ => ClearDecisions());
        // PagedDuplicates is rebuilt only by this handler, so it reflects Duplicates only after
        // the pager raises Changed.
        Pager.Changed += RefreshPagedDuplicates;
    }

    public BulkObservableCollection<FileDuplicateItemViewModel> Duplicates { get; } = new();
    public PagerViewModel Pager { get; } = new();
    public BulkObservableCollection<FileDuplicateItemViewModel> PagedDuplicates { get; } = new();

    public ICommand MarkAllCreateNewCommand { get; }
    public ICommand KeepFirstSkipOthersCommand { get; }
    public ICommand ClearDecisionsCommand { get; }

    /// <summary>Row numbers currently marked Skip.</summary>
    public IReadOnlySet<int> SkippedRowNumbers =>
        Duplicates.Where(x => x.Decision == FileDuplicateItemViewModel.Skip)
            .Select(x => x.RowNumber).ToHashSet();

    public string StatusMessage
    {
        get => statusMessage;
        set => SetProperty(ref statusMessage, value);
    }

    /// <summary>
    /// Counts distinct GroupKey values, recomputed on every read.
    /// </summary>
    public int DuplicateGroups => Duplicates.Select(x => x.GroupKey).Distinct().Count();
    public int DuplicateRows => Duplicates.Count;

    /// <summary>Rows still Undecided — imported by default, but the reviewer should confirm.</summary>
    public int UndecidedRows => Duplicates.Count(x => x.Decision == FileDuplicateItemViewModel.Undecided);

    /// <summary>
    /// Counts distinct row numbers, so a row marked Skip in two groups counts once and this can be
    /// lower than the number of Skip items.
    /// </summary>
    public int SkippedRows => SkippedRowNumbers.Count;

    public string DuplicateGroupsDisplay => DuplicateGroups.ToString("N0");
    public string DuplicateRowsDisplay => DuplicateRows.ToString("N0");
    public string UndecidedRowsDisplay => UndecidedRows.ToString("N0");
    public string SkippedRowsDisplay => SkippedRows.ToString("N0");

    /// <summary>Raised when row decisions change.</summary>
    public event Action? DecisionsChanged;

    /// <summary>
    /// Runs both steps on the calling thread.
    /// </summary>
    public void LoadReview(IEnumerable<BusinessRecord> records)
    {
        var items = ComputeDuplicateItems(records);
        ApplyDuplicateItems(items);
    }

    /// <summary>
    /// Finds within-file duplicate groups by phone, email, website, and business name+city.
    /// Does not mutate shown state, so it can run on a background thread.
    /// </summary>
    public List<FileDuplicateItemViewModel> ComputeDuplicateItems(IEnumerable<BusinessRecord> records)
    {
        // Records flagged with errors are left out, so they never appear in any group.
        var valid = records.Where(x => !x.HasErrors).ToList();
        var items = new List<FileDuplicateItemViewModel>();

        // Each match type is grouped on its own, so a record sharing both phone and email with
        // others yields two items, one per group; phone groups come first in the list.
        AddDuplicateGroup(items, valid, "Phone", x => NormalizePhone(x.Phone));
        AddDuplicateGroup(items, valid, "Email", x => NormalizeText(x.Email));
        AddDuplicateGroup(items, valid, "Website", x => NormalizeWebsite(x.Website));
        // Name and city are joined with '|', so " Acme " in "Paris" becomes "acme|paris".
        AddDuplicateGroup(items, valid, "Business Name + City", x => NormalizeText(x.BusinessName) + "|" + NormalizeText(x.City));

        return items;
    }

    public void ApplyDuplicateItems(List<FileDuplicateItemViewModel> items)
    {
        Duplicates.Clear();
        foreach (var item in items)
        {
            // Subscribing before the items are shown means edits made in the grid reach the
            // syncing handler.
            item.PropertyChanged += OnItemPropertyChanged;
        }
        Duplicates.AddRange(items);

        StatusMessage = Duplicates.Count == 0
            ? "No duplicates found inside the uploaded file."
            : $"{DuplicateRows:N0} duplicate rows found inside {DuplicateGroups:N0} groups. " +
              $"Choose Import or Skip for each row, or use Keep First, Skip Others. Undecided rows are imported.";

        RaiseSummaryProperties();
        Pager.Reset(Duplicates.Count);
    }

    public void Clear()
    {
        // Unsubscribing stops discarded items from calling back into this view model.
        foreach (var item in Duplicates)
        {
            item.PropertyChanged -= OnItemPropertyChanged;
        }

        Duplicates.Clear();
        StatusMessage = "File duplicate review not started.";
        RaiseSummaryProperties();
        Pager.Reset(0);
    }

    private void RefreshPagedDuplicates()
    {
        PagedDuplicates.Clear();
        // Pages are 1-based: page 2 with page size 50 skips 50 items and shows items 51 to 100 in
        // Duplicates order.
        PagedDuplicates.AddRange(Duplicates.Skip((Pager.CurrentPage - 1) * Pager.PageSize).Take(Pager.PageSize));
    }

    private static void AddDuplicateGroup(
        List<FileDuplicateItemViewModel> items,
        List<BusinessRecord> records,
        string matchType,
        Func<BusinessRecord, string> keySelector)
    {
        // Blank keys are dropped before grouping, so records missing a field never match each
        // other on it, and only keys shared by at least two records become a group.
        var grouped = records
            .Select(x => new { Record = x, Key = keySelector(x) })
            .Where(x => !string.IsNullOrWhiteSpace(x.Key))
            .GroupBy(x => x.Key)
            .Where(g => g.Count() > 1);

        foreach (var group in grouped)
        {
            // For example "Phone: 5551234567".
            var groupKey = $"{matchType}: {group.Key}";
            foreach (var item in group)
            {
                items.Add(new FileDuplicateItemViewModel
                {
                    GroupKey = groupKey,
                    MatchType = matchType,
                    RowNumber = item.Record.SourceRowNumber,
                    BusinessName = item.Record.BusinessName,
                    Phone = item.Record.Phone,
                    Email = item.Record.Email,
                    Website = item.Record.Website,
                    City = item.Record.City,
                    Decision = FileDuplicateItemViewModel.Undecided
                });
            }
        }
    }

    private void MarkAllCreateNew()
    {
        SetAll(_ => FileDuplicateItemViewModel.Import);
        StatusMessage = "All file duplicates will be imported.";
    }

    private void KeepFirstSkipOthers()
    {
        // Keep the first row of each group; skip the rest.
        var skip = new HashSet<int>();
        foreach (var group in Duplicates.GroupBy(x => x.GroupKey))
        {
            // The kept row is the lowest source row number in the group, not the first item in
            // Duplicates.
            foreach (var item in group.OrderBy(x => x.RowNumber).Skip(1))
            {
                // Skips are gathered across all groups before anything is set. Suppose row 3 is
                // first in a Phone group but comes after row 2 in an Email group. Row 3 is then in
                // the set, and every item for row 3 becomes Skip.
                skip.Add(item.RowNumber);
            }
        }

        SetAll(item => skip.Contains(item.RowNumber) ? FileDuplicateItemViewModel.Skip : FileDuplicateItemViewModel.Import);
        StatusMessage = $"Kept the first row of each group. {SkippedRows:N0} duplicate row(s) will be skipped.";
    }

    private void ClearDecisions()
    {
        SetAll(_ => FileDuplicateItemViewModel.Undecided);
        StatusMessage = "File duplicate decisions cleared. Undecided rows are imported.";
    }

    private void SetAll(Func<FileDuplicateItemViewModel, string> decisionFor)
    {
        // While the flag is set, each item's change notification is ignored, so summaries and
        // DecisionsChanged are raised once after the loop; the finally clears the flag even if a
        // write throws.
        syncingDecisions = true;
        try
        {
            foreach (var item in Duplicates)
            {
                item.Decision = decisionFor(item);
            }
        }
        finally
        {
            syncingDecisions = false;
        }

        RaiseSummaryProperties();
        DecisionsChanged?.Invoke();
    }

    private void OnItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Ignores writes made by this class, changes to other properties, and senders that aren't
        // duplicate items.
        if (syncingDecisions || args.PropertyName != nameof(FileDuplicateItemViewModel.Decision) ||
            sender is not FileDuplicateItemViewModel changed)
        {
            return;
        }

        // Keep duplicate rows for the same source file row consistent.
        syncingDecisions = true;
        try
        {
            foreach (var item in Duplicates)
            {
                // Copies the decision to every other item for the same source row, so a row that
                // sits in several groups always carries one decision; the flag keeps these writes
                // from re-entering here.
                if (!ReferenceEquals(item, changed) && item.RowNumber == changed.RowNumber)
                {
                    item.Decision = changed.Decision;
                }
            }
        }
        finally
        {
            syncingDecisions = false;
        }

        StatusMessage = $"{SkippedRows:N0} duplicate row(s) will be skipped; {UndecidedRows:N0} undecided (imported).";
        RaiseSummaryProperties();
        DecisionsChanged?.Invoke();
    }

    private void RaiseSummaryProperties()
    {
        OnPropertyChanged(nameof(DuplicateGroups));
        OnPropertyChanged(nameof(DuplicateRows));
        OnPropertyChanged(nameof(UndecidedRows));
        OnPropertyChanged(nameof(DuplicateGroupsDisplay));
        OnPropertyChanged(nameof(DuplicateRowsDisplay));
        OnPropertyChanged(nameof(UndecidedRowsDisplay));
        OnPropertyChanged(nameof(SkippedRows));
        OnPropertyChanged(nameof(SkippedRowsDisplay));
    }

    /// <summary>
    /// Trims and lowercases; null or whitespace gives "", which grouping discards.
    /// </summary>
    private static string NormalizeText(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "" : value.Trim().ToLowerInvariant();

    /// <summary>
    /// Keeps digits only, so "(555) 123-4567" becomes "5551234567".
    /// </summary>
    private static string NormalizePhone(string? phone) =>
        string.IsNullOrWhiteSpace(phone) ? "" : new string(phone.Where(char.IsDigit).ToArray());

    private static string NormalizeWebsite(string? website)
    {
        if (string.IsNullOrWhiteSpace(website))
        {
            return "";
        }

        return website.Trim().ToLowerInvariant()
            .Replace("https://", "", StringComparison.OrdinalIgnoreCase)
            .Replace("http://", "", StringComparison.OrdinalIgnoreCase)
            .Replace("www.", "", StringComparison.OrdinalIgnoreCase)
            .TrimEnd('/');
    }
}
