/*
 * Holds the import step where valid incoming business records are compared with existing
 * businesses and the user reviews the resulting matches one at a time or sets decisions for them
 * in bulk. LoadReviewAsync drops records with errors and fetches existing-business candidates
 * once, caching them for later loads. It runs detection on the thread pool, orders matches by
 * score and wraps each one in an item view model. Matches holds every result, while visibleMatches
 * is a snapshot that ApplyFilter rebuilds from SelectedFilter, and each rebuild sends navigation
 * back to the first visible record. Decision commands and summary counts always work over the full
 * Matches collection, so each change is followed by RaiseSummaryProperties and a re-filter.
 */
using GARNODOR.App.Collections;
using GARNODOR.App.Commands;
using GARNODOR.Core.Importing.Duplicates;
using GARNODOR.Core.Importing.Records;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.Importing.Duplicates;
using System.Diagnostics;
using System.Runtime;
using System.Windows.Input;

namespace GARNODOR.App.ViewModels.Import.Steps;

/// <summary>
/// Review step for comparing incoming records against existing businesses.
/// 
/// Unlike staged duplicate detection, this does not mutate incoming records.
/// It produces user decisions that the future commit service can interpret.
/// </summary>
public class ExistingMatchReviewViewModel : ViewModelBase
{
    private readonly IDuplicateDetectionService duplicateDetectionService;
    private readonly IBusinessService businessService;

    // Existing business candidates, loaded once and reused by later loads.
    private List<DuplicateCandidate>? cachedExistingBusinesses;

    /// <summary>
    /// Zero-based position into visibleMatches, not Matches; the CurrentIndex setter clamps it,
    /// while ResetNavigationState writes 0 here directly.
    /// </summary>
    private int currentIndex;

    public ExistingMatchReviewViewModel(
        IDuplicateDetectionService duplicateDetectionService,
        IBusinessService businessService)
    {
        this.duplicateDetectionService =
            duplicateDetectionService;

        this.businessService =
            businessService;

        // The bulk decision commands have no CanExecute predicate, so they stay enabled when
        // Matches is empty; in that case they only set the status text and re-filter.
        MergeStrongMatchesCommand =
            new RelayCommand(_ =>
                MergeStrongMatches());

        CreateWeakMatchesCommand =
            new RelayCommand(_ =>
                CreateWeakMatches());

        ClearDecisionsCommand =
            new RelayCommand(_ =>
                ClearDecisions());

        // Next stays enabled only while a later visible item exists; with 3 visible at index 2,
        // the test 2 < 2 is false, and with none visible, 0 < -1 is false.
        NextCommand =
            new RelayCommand(
                _ => CurrentIndex++,
                _ => CurrentIndex < visibleMatches.Count - 1);

        BackCommand =
            new RelayCommand(
                _ => CurrentIndex--,
                _ => CurrentIndex > 0);

        GoToRecordCommand =
            new RelayCommand(_ =>
                GoToRecord());

        RefreshFilterCommand =
            new RelayCommand(_ =>
                ApplyFilter());
    }

    /// <summary>
    /// Forces a re-evaluation of the current filter.
    /// </summary>
    public ICommand RefreshFilterCommand { get; }

    /// <summary>
    /// The constants are compile-time values, so this array can reference them even though they are
    /// declared below it.
    /// </summary>
    public IReadOnlyList<string> FilterOptions { get; } =
        new[]
        {
            FilterAll,
            FilterStrong,
            FilterReview,
            FilterWeak,
            FilterUndecided
        };

    /// <summary>
    /// Each label is both display text and the switch key in PassesFilter and FilterNoun; an
    /// unrecognised value passes every match there.
    /// </summary>
    public const string FilterAll = "All matches";
    public const string FilterStrong = "Strong (98%+)";
    public const string FilterReview = "Review (85-97%)";
    public const string FilterWeak = "Weak (under 85%)";
    public const string FilterUndecided = "Undecided";

    private string selectedFilter = FilterAll;

    public string SelectedFilter
    {
        get => selectedFilter;
        set
        {
            // Null or empty input becomes FilterAll, and ApplyFilter runs only when the stored
            // value actually changes, so re-selecting the same filter keeps the position;
            // RefreshFilterCommand forces a rebuild instead.
            if (SetProperty(
                ref selectedFilter,
                string.IsNullOrEmpty(value) ? FilterAll : value))
            {
                ApplyFilter();
            }
        }
    }

    /// <summary>
    /// All retained matches. Bound via <see cref="CurrentMatch"/>
    /// to the one-at-a-time review UI, filtered via SelectedFilter.
    /// </summary>
    public BulkObservableCollection<DuplicateReviewItemViewModel> Matches { get; } =
        new();

    /// <summary>
    /// Matches after applying the current filter.
    /// The one-at-a-time UI reads from this, not from Matches.
    /// </summary>
    private List<DuplicateReviewItemViewModel> visibleMatches = new();

    /// <summary>
    /// Strong, Review and Weak test fixed flags on the match, but Undecided tests the item's
    /// current decision, so its answer changes as the user decides.
    /// </summary>
    private bool PassesFilter(DuplicateReviewItemViewModel item)
    {
        return selectedFilter switch
        {
            FilterStrong => item.Match.IsStrongMatch,
            FilterReview => item.Match.RequiresReview,
            FilterWeak => item.Match.IsWeakMatch,
            FilterUndecided => item.Decision ==
                DuplicateMatchDecision.Undecided,
            _ => true
        };
    }

    /// <summary>
    /// Builds a fresh list; FilterAll copies Matches without calling the predicate. Because the
    /// result is a snapshot, an item decided under the Undecided filter stays visible until the
    /// next call here.
    /// </summary>
    private void ApplyFilter()
    {
        visibleMatches = selectedFilter == FilterAll
            ? Matches.ToList()
            : Matches.Where(PassesFilter).ToList();

        ResetNavigationState();
    }

    private string FilterNoun => selectedFilter switch
    {
        FilterStrong => "Strong",
        FilterReview => "Review",
        FilterWeak => "Weak",
        FilterUndecided => "Undecided",
        _ => ""
    };

    public int CurrentIndex
    {
        get => currentIndex;
        // Out-of-range requests are clamped rather than rejected: with 5 visible, an input of "9"
        // gives 8, stored as 4, and "0" gives -1, stored as 0. An empty list forces 0.
        private set
        {
            var clampedValue = visibleMatches.Count == 0
                ? 0
                : Math.Clamp(value, 0, visibleMatches.Count - 1);

            // Follow-up notifications fire only on a real change, so requesting the current
            // position leaves GoToRecordInput as typed; otherwise the input is replaced with the
            // one-based position actually reached.
            if (SetProperty(ref currentIndex, clampedValue))
            {
                OnPropertyChanged(nameof(CurrentMatch));
                OnPropertyChanged(nameof(CurrentPositionDisplay));

                GoToRecordInput =
                    (clampedValue + 1).ToString();

                RaiseNavigationCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The indexer is in range because every rebuild of visibleMatches resets currentIndex to 0
    /// before anything reads this.
    /// </summary>
    public DuplicateReviewItemViewModel? CurrentMatch =>
        visibleMatches.Count == 0
            ? null
            : visibleMatches[CurrentIndex];

    /// <summary>
    /// Reflects all matches, not the filtered ones.
    /// </summary>
    public bool HasMatches =>
        Matches.Count > 0;

    public string CurrentPositionDisplay
    {
        get
        {
            // Three cases: nothing loaded, nothing passing the filter, or a position. With Review
            // selected and 12 visible at index 0, the text is "Review: record 1 of 12".
            if (Matches.Count == 0)
            {
                return "No matches to review";
            }

            if (visibleMatches.Count == 0)
            {
                return "No " + FilterNoun + " matches";
            }

            return selectedFilter == FilterAll
                ? $"Record {CurrentIndex + 1:N0} of {visibleMatches.Count:N0}"
                : $"{FilterNoun}: record {CurrentIndex + 1:N0} of {visibleMatches.Count:N0}";
        }
    }

    private string goToRecordInput = "";

    public string GoToRecordInput
    {
        get => goToRecordInput;
        set => SetProperty(ref goToRecordInput, value);
    }

    public ICommand NextCommand { get; }

    public ICommand BackCommand { get; }

    public ICommand GoToRecordCommand { get; }

    private void GoToRecord()
    {
        // Non-numeric input is ignored and left in the box; numeric input goes through the
        // clamping setter.
        if (!int.TryParse(
            GoToRecordInput,
            out var requestedIndex))
        {
            return;
        }

        // Display is one-based; internal index is zero-based.
        CurrentIndex = requestedIndex - 1;
    }

    /// <summary>
    /// Whenever the visible set is rebuilt, the navigation
    /// pointer returns to the first record.
    /// </summary>
    private void ResetNavigationState()
    {
        // Writes the backing field directly, skipping the clamp and the equality check, so
        // notifications fire even when the index was already 0. That matters because CurrentMatch
        // may now be a different item from a new list.
        currentIndex = 0;

        OnPropertyChanged(nameof(CurrentIndex));
        OnPropertyChanged(nameof(CurrentMatch));
        OnPropertyChanged(nameof(CurrentPositionDisplay));
        // HasMatches is raised here because every change to Matches in this class is followed by
        // ApplyFilter.
        OnPropertyChanged(nameof(HasMatches));

        goToRecordInput =
            visibleMatches.Count == 0
                ? ""
                : "1";

        OnPropertyChanged(nameof(GoToRecordInput));

        RaiseNavigationCanExecuteChanged();
    }

    /// <summary>
    /// The command properties are typed as ICommand; the constructor assigns RelayCommand to both,
    /// so the casts succeed.
    /// </summary>
    private void RaiseNavigationCanExecuteChanged()
    {
        (NextCommand as RelayCommand)
            ?.RaiseCanExecuteChanged();

        (BackCommand as RelayCommand)
            ?.RaiseCanExecuteChanged();
    }

    public ICommand MergeStrongMatchesCommand { get; }

    public ICommand CreateWeakMatchesCommand { get; }

    public ICommand ClearDecisionsCommand { get; }

    private string statusMessage =
        "Existing business match review not started.";

    public string StatusMessage
    {
        get => statusMessage;
        set => SetProperty(ref statusMessage, value);
    }

    public int TotalMatches =>
        Matches.Count;

    /// <summary>
    /// These counts enumerate Matches on every read and raise no change notice of their own, so
    /// RaiseSummaryProperties must follow any change to decisions or to Matches.
    /// </summary>
    public int StrongMatches =>
        Matches.Count(x => x.Match.IsStrongMatch);

    public int ReviewMatches =>
        Matches.Count(x => x.Match.RequiresReview);

    public int UndecidedMatches =>
        Matches.Count(x => x.Decision ==
            DuplicateMatchDecision.Undecided);

    public string TotalMatchesDisplay =>
        TotalMatches.ToString("N0");

    public string StrongMatchesDisplay =>
        StrongMatches.ToString("N0");

    public string ReviewMatchesDisplay =>
        ReviewMatches.ToString("N0");

    public string UndecidedMatchesDisplay =>
        UndecidedMatches.ToString("N0");

    /// <summary>
    /// Compares the valid incoming records against existing businesses
    /// and loads the resulting matches, strongest first, for review.
    /// </summary>
    public async Task LoadReviewAsync(
        IEnumerable<BusinessRecord> incomingRecords,
        CancellationToken cancellationToken = default,
        IProgress<string>? busyMessageProgress = null)
    {
        // Materialised once so the count check, progress text and detection all see the same
        // filtered list.
        var incoming = incomingRecords
            .Where(x => !x.HasErrors)
            .ToList();

        // Clears and re-filters first so the UI shows an empty state during the awaits, and so no
        // earlier results remain if the method returns early.
        Matches.Clear();
        ApplyFilter();

        if (incoming.Count == 0)
        {
            StatusMessage =
                "No valid records available for existing-business matching.";

            RaiseSummaryProperties();

            return;
        }

        List<DuplicateCandidate> existingBusinesses;

        // Nothing in this class resets the cache, Clear included, so later loads reuse the first
        // fetch. An empty fetch is cached too, so the first-import message repeats on later loads.
        if (cachedExistingBusinesses is not null)
        {
            existingBusinesses = cachedExistingBusinesses;

            Serilog.Log.Information(
                "ExistingMatchReview.LoadReviewAsync: reusing cached existing businesses, {Count} candidates",
                existingBusinesses.Count);
        }
        else
        {
            Serilog.Log.Information(
                "ExistingMatchReview.LoadReviewAsync: beginning GetDuplicateDetectionCandidatesAsync");

            existingBusinesses =
                await businessService.GetDuplicateDetectionCandidatesAsync();

            Serilog.Log.Information(
                "ExistingMatchReview.LoadReviewAsync: GetDuplicateDetectionCandidatesAsync completed, {Count} candidates",
                existingBusinesses.Count);

            cachedExistingBusinesses =
                existingBusinesses;
        }

        if (existingBusinesses.Count == 0)
        {
            StatusMessage =
                "No existing businesses found. This appears to be the first import.";
            RaiseSummaryProperties();
            return;
        }

        // Collection counts are captured here so the log can report how many collections of each
        // generation happened during the match run.
        var gen0Before = GC.CollectionCount(0);
        var gen1Before = GC.CollectionCount(1);
        var gen2Before = GC.CollectionCount(2);

        var overallStopwatch = Stopwatch.StartNew();

        // Avoid blocking Gen2 collections during the match run.
        // finally restores it whether we exit via return, exception, or cancel.
        var previousLatencyMode = GCSettings.LatencyMode;

        var progressStopwatch = Stopwatch.StartNew();

        // Progress<T> captures SynchronizationContext.Current at construction.
        // Constructed on the UI thread it marshals reports back correctly;
        // the detection itself still runs on the thread pool.
        var detectProgress =
            new Progress<int>(count =>
            {
                var elapsed = progressStopwatch.Elapsed;

                // The elapsed time is shown at two levels of detail: 3725 seconds gives "1h 2m",
                // 95 seconds gives "1m 35s", and 42 seconds gives "42s".
                var text =
                    elapsed.TotalHours >= 1
                        ? $"{(int)elapsed.TotalHours}h {elapsed.Minutes}m"
                        : elapsed.TotalMinutes >= 1
                            ? $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds}s"
                            : $"{elapsed.Seconds}s";

                busyMessageProgress?.Report(
                    $"Checked {count:N0} of {incoming.Count:N0} records... ({text} elapsed)");
            });

        IReadOnlyList<DuplicateReviewItemViewModel> reviewItems;

        try
        {
            GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;

            // If the awaited task faults or is cancelled, the exception propagates after the
            // finally block runs, and Matches stays empty with the earlier status text. Once the
            // work has started, stopping it depends on DetectDuplicates observing the token.
            reviewItems = await Task.Run(() =>
            {
                var candidateProjectionTimer = Stopwatch.StartNew();

                // No projection pass needed: the candidates are used as loaded.
                var candidates = existingBusinesses;

                Serilog.Log.Information(
                    "ExistingMatchReview.LoadReviewAsync: candidate projection completed in {ElapsedMs}ms, {CandidateCount} candidates",
                    candidateProjectionTimer.ElapsedMilliseconds,
                    candidates.Count);

                Serilog.Log.Information(
                    "ExistingMatchReview.LoadReviewAsync: beginning DetectDuplicates, {IncomingCount} incoming vs {CandidateCount} candidates",
                    incoming.Count,
                    candidates.Count);

                var duplicateDetectionTimer =
                    Stopwatch.StartNew();

                var result =
                    duplicateDetectionService.DetectDuplicates(
                        incoming,
                        candidates,
                        cancellationToken,
                        detectProgress);

                Serilog.Log.Information(
                    "ExistingMatchReview.LoadReviewAsync: DetectDuplicates completed in {ElapsedMs}ms, {MatchCount} matches",
                    duplicateDetectionTimer.ElapsedMilliseconds,
                    result.Matches.Count);

                busyMessageProgress?.Report(
                    "Sorting and finalizing results...");

                var sortStopwatch = Stopwatch.StartNew();

                // OrderByDescending is a stable sort, so matches with equal scores keep the order
                // in which detection returned them.
                var items = result.Matches
                    .OrderByDescending(x => x.OverallScore)
                    .Select(match => new DuplicateReviewItemViewModel(match))
                    .ToList();

                Serilog.Log.Information(
                    "ExistingMatchReview.LoadReviewAsync: sort and wrap completed in {ElapsedMs}ms",
                    sortStopwatch.ElapsedMilliseconds);

                return items;
            }, cancellationToken);
        }
        finally
        {
            GCSettings.LatencyMode = previousLatencyMode;
        }

        Serilog.Log.Information(
            "ExistingMatchReview.LoadReviewAsync: overall Task.Run completed in {ElapsedMs}ms. GC collections during this operation -- gen0: {Gen0}, gen1: {Gen1}, gen2: {Gen2}. Server GC: {IsServerGC}",
            overallStopwatch.ElapsedMilliseconds,
            GC.CollectionCount(0) - gen0Before,
            GC.CollectionCount(1) - gen1Before,
            GC.CollectionCount(2) - gen2Before,
            GCSettings.IsServerGC);

        var addRangeStopwatch = Stopwatch.StartNew();

        // This runs after the await, on the context that called LoadReviewAsync. ApplyFilter then
        // copies the new items into visibleMatches and resets to the first record.
        Matches.AddRange(reviewItems);
        ApplyFilter();

        Serilog.Log.Information(
            "ExistingMatchReview.LoadReviewAsync: Matches.AddRange (UI thread) completed in {ElapsedMs}ms",
            addRangeStopwatch.ElapsedMilliseconds);

        StatusMessage =
            Matches.Count == 0
                ? $"Checked {incoming.Count:N0} incoming records against {existingBusinesses.Count:N0} existing businesses. No likely matches found."
                : $"{Matches.Count:N0} existing-business matches found.";

        RaiseSummaryProperties();
    }

    /// <summary>
    /// selectedFilter is written directly and the change is raised by hand, so ApplyFilter runs
    /// exactly once even when the filter was already All. The candidate cache is kept.
    /// </summary>
    public void Clear()
    {
        Matches.Clear();
        selectedFilter = FilterAll;
        OnPropertyChanged(nameof(SelectedFilter));
        ApplyFilter();
        StatusMessage =
            "Existing business match review not started.";
        RaiseSummaryProperties();
    }

    private void MergeStrongMatches()
    {
        // Overwrites any earlier decision on strong matches. The re-filter afterwards drops
        // changed items from an Undecided view, but also returns the position to the first record.
        foreach (var item in Matches.Where(x => x.Match.IsStrongMatch))
        {
            item.Decision =
                DuplicateMatchDecision.Merge;
        }

        StatusMessage =
            "Strong existing matches marked for merge.";

        RaiseSummaryProperties();
        ApplyFilter();
    }

    private void CreateWeakMatches()
    {
        // Overwrites any earlier decision on weak matches, then re-filters for the same reason as
        // the merge command.
        foreach (var item in Matches.Where(x => x.Match.IsWeakMatch))
        {
            item.Decision =
                DuplicateMatchDecision.CreateNew;
        }

        StatusMessage =
            "Weak existing matches marked as create new.";

        RaiseSummaryProperties();
        ApplyFilter();
    }

    private void ClearDecisions()
    {
        // Resets every match, whichever filter is active, so an Undecided view shows all items
        // again after the re-filter.
        foreach (var item in Matches)
        {
            item.Decision =
                DuplicateMatchDecision.Undecided;
        }

        StatusMessage =
            "Existing match decisions cleared.";

        RaiseSummaryProperties();
        ApplyFilter();
    }

    /// <summary>
    /// Raises both the raw counts and their formatted display strings, because each display
    /// property is computed from its count.
    /// </summary>
    private void RaiseSummaryProperties()
    {
        OnPropertyChanged(nameof(TotalMatches));
        OnPropertyChanged(nameof(StrongMatches));
        OnPropertyChanged(nameof(ReviewMatches));
        OnPropertyChanged(nameof(UndecidedMatches));
        OnPropertyChanged(nameof(TotalMatchesDisplay));
        OnPropertyChanged(nameof(StrongMatchesDisplay));
        OnPropertyChanged(nameof(ReviewMatchesDisplay));
        OnPropertyChanged(nameof(UndecidedMatchesDisplay));
    }
}
