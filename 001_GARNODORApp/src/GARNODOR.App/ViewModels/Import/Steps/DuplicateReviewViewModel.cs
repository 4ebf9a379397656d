/*
 * Drives the duplicate-review step of an import. LoadReviewAsync drops records with errors,
 * fetches every existing business, maps each one to a candidate and asks the detection service for
 * matches, wrapping each match in an item view model ordered by score. The bulk commands then
 * rewrite the Decision or UpdateMode of items chosen by score band or by their current decision.
 * The summary counts have no backing fields and are recomputed from Matches on each read, so
 * decision changes must be followed by RaiseSummaryProperties for bound views to refresh. Clear
 * resets the list and status so the step can be reused.
 */
using System.Collections.ObjectModel;
using System.Linq;
using GARNODOR.App.Commands;
using GARNODOR.Core.Importing.Duplicates;
using GARNODOR.Core.Importing.Execution;
using GARNODOR.Core.Importing.Records;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.Importing.Duplicates;

namespace GARNODOR.App.ViewModels.Import.Steps;

public class DuplicateReviewViewModel : ViewModelBase
{
    private readonly IDuplicateDetectionService duplicateDetectionService;
    private readonly IBusinessService businessService;
    /// <summary>
    /// Shown before any load and restored by Clear.
    /// </summary>
    private string statusMessage = "Duplicate review not started.";

    public DuplicateReviewViewModel(
        IDuplicateDetectionService duplicateDetectionService,
        IBusinessService businessService)
    {
        this.duplicateDetectionService = duplicateDetectionService;
        this.businessService = businessService;

        // Each command ignores its parameter; the two update-mode commands share one method and
        // differ only in the mode passed.
        AcceptAllRecommendationsCommand = new RelayCommand(_ => AcceptAllRecommendations());
        UpdateAllReviewMatchesCommand = new RelayCommand(_ => UpdateAllReviewMatches());
        MergeVeryHighMatchesCommand = new RelayCommand(_ => MergeVeryHighMatches());
        CreateLowConfidenceMatchesCommand = new RelayCommand(_ => CreateLowConfidenceMatches());
        FillBlankFieldsForAllUpdatesCommand = new RelayCommand(_ => SetUpdateModeForUpdates(ImportUpdateMode.FillBlankExistingFieldsOnly));
        ReplaceValuesForAllUpdatesCommand = new RelayCommand(_ => SetUpdateModeForUpdates(ImportUpdateMode.ReplaceWithIncomingValues));
        ClearDecisionsCommand = new RelayCommand(_ => ClearDecisions());
    }

    /// <summary>
    /// Rebuilt on each load and ordered by descending OverallScore; it is the only source for every
    /// count below.
    /// </summary>
    public ObservableCollection<DuplicateReviewItemViewModel> Matches { get; } = [];

    public System.Windows.Input.ICommand AcceptAllRecommendationsCommand { get; }
    public System.Windows.Input.ICommand UpdateAllReviewMatchesCommand { get; }
    public System.Windows.Input.ICommand MergeVeryHighMatchesCommand { get; }
    public System.Windows.Input.ICommand CreateLowConfidenceMatchesCommand { get; }
    public System.Windows.Input.ICommand FillBlankFieldsForAllUpdatesCommand { get; }
    public System.Windows.Input.ICommand ReplaceValuesForAllUpdatesCommand { get; }
    public System.Windows.Input.ICommand ClearDecisionsCommand { get; }

    public string StatusMessage
    {
        get => statusMessage;
        set => SetProperty(ref statusMessage, value);
    }

    public int TotalMatches => Matches.Count;

    public int RecommendedMergeCount =>
        Matches.Count(x => x.RecommendedDecision == DuplicateMatchDecision.Merge);

    public int RecommendedUpdateCount =>
        Matches.Count(x => x.RecommendedDecision == DuplicateMatchDecision.UpdateExisting);

    public int RecommendedCreateCount =>
        Matches.Count(x => x.RecommendedDecision == DuplicateMatchDecision.CreateNew);

    /// <summary>
    /// Counts items whose chosen decision differs from the recommendation, as reported by the item
    /// itself.
    /// </summary>
    public int OverrideCount =>
        Matches.Count(x => !x.IsRecommendedDecision);

    public int UndecidedMatches =>
        Matches.Count(x => x.Decision == DuplicateMatchDecision.Undecided);

    /// <summary>
    /// The N0 format adds group separators, so 1234 is shown as "1,234" in an en-US culture.
    /// </summary>
    public string TotalMatchesDisplay => TotalMatches.ToString("N0");
    public string RecommendedMergeCountDisplay => RecommendedMergeCount.ToString("N0");
    public string RecommendedUpdateCountDisplay => RecommendedUpdateCount.ToString("N0");
    public string RecommendedCreateCountDisplay => RecommendedCreateCount.ToString("N0");
    public string OverrideCountDisplay => OverrideCount.ToString("N0");

    public string RecommendationSummary =>
        $"{RecommendedMergeCount:N0} merge, {RecommendedUpdateCount:N0} update, {RecommendedCreateCount:N0} create new.";

    /// <summary>
    /// Matches is emptied before the early returns, so a reload with no valid input or no existing
    /// businesses never leaves stale items behind.
    /// </summary>
    public async Task LoadReviewAsync(IEnumerable<BusinessRecord> incomingRecords)
    {
        // Rows flagged with errors are excluded from detection and from the review entirely.
        var incoming = incomingRecords.Where(x => !x.HasErrors).ToList();
        Matches.Clear();

        if (incoming.Count == 0)
        {
            StatusMessage = "No valid records are available for duplicate review.";
            RaiseSummaryProperties();
            return;
        }

        // Runs only when at least one valid record exists, so an all-invalid import never queries
        // the business service.
        var existing = await businessService.GetAllAsync();

        // With nothing to compare against, detection is skipped and Matches stays empty.
        if (existing.Count == 0)
        {
            StatusMessage = "No existing businesses were found. All valid rows will be created as new.";
            RaiseSummaryProperties();
            return;
        }

        var candidates = existing.Select(MapCandidate).ToList();
        var result = duplicateDetectionService.DetectDuplicates(incoming, candidates);

        // For equal scores, OrderByDescending keeps the order in which the service returned the
        // matches.
        foreach (var match in result.Matches.OrderByDescending(x => x.OverallScore))
        {
            var item = new DuplicateReviewItemViewModel(match);

            // Keeps the totals live when a user changes a single item's decision, not only after
            // the bulk commands.
            item.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName is nameof(DuplicateReviewItemViewModel.Decision)
                    or nameof(DuplicateReviewItemViewModel.IsRecommendedDecision))
                {
                    RaiseSummaryProperties();
                }
            };

            Matches.Add(item);
        }

        // Zero matches here means detection ran and found nothing, as opposed to the early-return
        // cases above.
        StatusMessage = Matches.Count == 0
            ? "No likely duplicates were found."
            : $"{Matches.Count:N0} possible duplicates found. " +
              "Every record has a visible default decision. Review or override any recommendation before importing.";

        RaiseSummaryProperties();
    }

    public void Clear()
    {
        Matches.Clear();
        StatusMessage = "Duplicate review not started.";
        RaiseSummaryProperties();
    }

    private void AcceptAllRecommendations()
    {
        foreach (var match in Matches)
        {
            match.Decision = match.RecommendedDecision;
        }

        StatusMessage = "All recommended decisions were accepted.";
        RaiseSummaryProperties();
    }

    /// <summary>
    /// The three score commands split the score range without overlap: [0.85, 0.98) goes to Update
    /// Existing, 0.98 and up goes to Merge, and below 0.85 goes to Create New. For example, 0.97 is
    /// updated, 0.98 is merged and 0.849 is created new.
    /// </summary>
    private void UpdateAllReviewMatches()
    {
        // The upper bound is exclusive, so a score of exactly 0.98 is left to
        // MergeVeryHighMatches.
        foreach (var match in Matches.Where(x =>
                     x.Match.OverallScore >= 0.85d &&
                     x.Match.OverallScore < 0.98d))
        {
            match.Decision = DuplicateMatchDecision.UpdateExisting;
        }

        StatusMessage = "All 85–97% matches were marked Update Existing.";
        RaiseSummaryProperties();
    }

    private void MergeVeryHighMatches()
    {
        foreach (var match in Matches.Where(x => x.Match.OverallScore >= 0.98d))
        {
            match.Decision = DuplicateMatchDecision.Merge;
        }

        StatusMessage = "All 98%+ matches were marked Merge / Update Existing.";
        RaiseSummaryProperties();
    }

    private void CreateLowConfidenceMatches()
    {
        foreach (var match in Matches.Where(x => x.Match.OverallScore < 0.85d))
        {
            match.Decision = DuplicateMatchDecision.CreateNew;
        }

        StatusMessage = "All matches below 85% were marked Create New.";
        RaiseSummaryProperties();
    }

    /// <summary>
    /// Only items currently set to Merge or UpdateExisting are touched; an item switched to one of
    /// those decisions afterwards keeps whatever mode it already had.
    /// </summary>
    private void SetUpdateModeForUpdates(ImportUpdateMode updateMode)
    {
        foreach (var match in Matches.Where(x =>
                     x.Decision == DuplicateMatchDecision.Merge ||
                     x.Decision == DuplicateMatchDecision.UpdateExisting))
        {
            match.UpdateMode = updateMode;
        }

        // No summary refresh follows because UpdateMode feeds none of the counts.
        StatusMessage = updateMode == ImportUpdateMode.FillBlankExistingFieldsOnly
            ? "All updates will fill blank existing fields only."
            : "All updates will replace existing values with non-empty incoming values.";
    }

    /// <summary>
    /// Sets every item to Undecided, which UndecidedMatches then counts.
    /// </summary>
    private void ClearDecisions()
    {
        foreach (var match in Matches)
        {
            match.Decision = DuplicateMatchDecision.Undecided;
        }

        StatusMessage = "All decisions were cleared. Import will not proceed safely until a decision is selected.";
        RaiseSummaryProperties();
    }

    /// <summary>
    /// Each name is raised individually because the counts, their Display forms and
    /// RecommendationSummary are all computed on read and notify nothing themselves.
    /// </summary>
    private void RaiseSummaryProperties()
    {
        OnPropertyChanged(nameof(TotalMatches));
        OnPropertyChanged(nameof(RecommendedMergeCount));
        OnPropertyChanged(nameof(RecommendedUpdateCount));
        OnPropertyChanged(nameof(RecommendedCreateCount));
        OnPropertyChanged(nameof(OverrideCount));
        OnPropertyChanged(nameof(UndecidedMatches));
        OnPropertyChanged(nameof(TotalMatchesDisplay));
        OnPropertyChanged(nameof(RecommendedMergeCountDisplay));
        OnPropertyChanged(nameof(RecommendedUpdateCountDisplay));
        OnPropertyChanged(nameof(RecommendedCreateCountDisplay));
        OnPropertyChanged(nameof(OverrideCountDisplay));
        OnPropertyChanged(nameof(RecommendationSummary));
    }

    /// <summary>
    /// Copies an existing business into the candidate shape that the detection service compares
    /// against. When Address is null, empty or whitespace, Street is used instead; for example,
    /// Address "  " with Street "12 Main" yields "12 Main".
    /// </summary>
    private static DuplicateCandidate MapCandidate(GARNODOR.Core.Entities.Business business)
    {
        return new DuplicateCandidate
        {
            ExistingBusinessId = business.Id,
            BusinessName = business.BusinessName,
            CorporationNumber = business.CorporationNumber,
            Address = !string.IsNullOrWhiteSpace(business.Address)
                ? business.Address
                : business.Street,
            City = business.City,
            Province = business.Province,
            PostalCode = business.PostalCode,
            Phone = business.Phone,
            Email = business.Email,
            Website = business.Website,
            ContactPerson = business.ContactPerson,
            MobileNo = business.MobileNo,
            FaxNo = business.FaxNo,
            Other1 = business.Other1,
            Other2 = business.Other2,
            Other3 = business.Other3
        };
    }
}
