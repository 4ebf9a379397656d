/*
 * Wraps one duplicate match for the review grid: it exposes truncated incoming and existing field
 * values, two multi-line profile texts, a recommendation derived from the overall score and the
 * user's chosen decision and update mode. The constructor computes the recommendation first, then
 * seeds the decision from it unless the match already carries one, and writes that decision back
 * into the match. Every later change through the Decision property is also copied into the shared
 * DuplicateMatchResult, so whoever reads the match afterwards sees the user's choice. The
 * per-option commands all route through the same setter.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using GARNODOR.App.Commands;
using GARNODOR.Core.Importing.Duplicates;
using GARNODOR.Core.Importing.Execution;

namespace GARNODOR.App.ViewModels.Import.Steps;

public class DuplicateReviewItemViewModel : ViewModelBase
{
    /// <summary>
    /// Shared with the parent review; Decision changes are written into it.
    /// </summary>
    private readonly DuplicateMatchResult match;
    private DuplicateMatchDecision decision;
    private ImportUpdateMode updateMode;

    public DuplicateReviewItemViewModel(DuplicateMatchResult match)
    {
        this.match = match;

        RecommendedDecision = CalculateRecommendedDecision(match.OverallScore);

        // An Undecided match takes the recommendation, e.g. score 0.90 gives UpdateExisting; any
        // decision already stored on the match is kept.
        decision = match.Decision == DuplicateMatchDecision.Undecided
            ? RecommendedDecision
            : match.Decision;

        updateMode = ImportUpdateMode.ReplaceWithIncomingValues;
        // Writing back here means the match is no longer Undecided once wrapped, even before the
        // user acts.
        match.Decision = decision;

        MergeCommand = new RelayCommand(_ => SetDecision(DuplicateMatchDecision.Merge));
        UpdateCommand = new RelayCommand(_ => SetDecision(DuplicateMatchDecision.UpdateExisting));
        CreateNewCommand = new RelayCommand(_ => SetDecision(DuplicateMatchDecision.CreateNew));
        IgnoreCommand = new RelayCommand(_ => SetDecision(DuplicateMatchDecision.Ignore));
        AcceptRecommendationCommand = new RelayCommand(_ => Decision = RecommendedDecision);
    }

    public DuplicateMatchResult Match => match;

    /// <summary>
    /// Undecided is not offered, so a user can only leave that state by picking one of these four.
    /// </summary>
    public ObservableCollection<DuplicateMatchDecision> DecisionOptions { get; } =
    [
        DuplicateMatchDecision.Merge,
        DuplicateMatchDecision.UpdateExisting,
        DuplicateMatchDecision.CreateNew,
        DuplicateMatchDecision.Ignore
    ];

    public ObservableCollection<ImportUpdateMode> UpdateModeOptions { get; } =
    [
        ImportUpdateMode.ReplaceWithIncomingValues,
        ImportUpdateMode.FillBlankExistingFieldsOnly
    ];

    public DuplicateMatchDecision RecommendedDecision { get; }

    public string IncomingName => Truncate(match.IncomingRecord.BusinessName);
    public string IncomingPhone => Truncate(match.IncomingRecord.Phone);
    public string IncomingWebsite => Truncate(match.IncomingRecord.Website);
    public string IncomingCity => Truncate(match.IncomingRecord.City);
    public string IncomingPostalCode => Truncate(match.IncomingRecord.PostalCode);
    public string IncomingEmail => Truncate(match.IncomingRecord.Email);
    public string IncomingAddress => Truncate(match.IncomingRecord.Address);
    public string IncomingContactPerson => Truncate(match.IncomingRecord.ContactPerson);
    public string IncomingMobileNo => Truncate(match.IncomingRecord.MobileNo);
    public string IncomingFaxNo => Truncate(match.IncomingRecord.FaxNo);
    public string IncomingOther1 => Truncate(match.IncomingRecord.Other1);
    public string IncomingOther2 => Truncate(match.IncomingRecord.Other2);
    public string IncomingOther3 => Truncate(match.IncomingRecord.Other3);

    public string ExistingName => Truncate(match.Candidate.BusinessName);
    public string ExistingPhone => Truncate(match.Candidate.Phone);
    public string ExistingWebsite => Truncate(match.Candidate.Website);
    public string ExistingCity => Truncate(match.Candidate.City);
    public string ExistingPostalCode => Truncate(match.Candidate.PostalCode);
    public string ExistingEmail => Truncate(match.Candidate.Email);
    public string ExistingAddress => Truncate(match.Candidate.Address);
    public string ExistingContactPerson => Truncate(match.Candidate.ContactPerson);
    public string ExistingMobileNo => Truncate(match.Candidate.MobileNo);
    public string ExistingFaxNo => Truncate(match.Candidate.FaxNo);
    public string ExistingOther1 => Truncate(match.Candidate.Other1);
    public string ExistingOther2 => Truncate(match.Candidate.Other2);
    public string ExistingOther3 => Truncate(match.Candidate.Other3);

    /// <summary>
    /// Built from the already truncated properties, so each value in the profile is at most 300
    /// characters plus an ellipsis.
    /// </summary>
    public string IncomingProfileDisplay => FormatProfile(
        IncomingName, IncomingAddress, IncomingCity, IncomingPostalCode,
        IncomingPhone, IncomingEmail, IncomingWebsite,
        IncomingContactPerson, IncomingMobileNo, IncomingFaxNo,
        IncomingOther1, IncomingOther2, IncomingOther3);

    public string ExistingProfileDisplay => FormatProfile(
        ExistingName, ExistingAddress, ExistingCity, ExistingPostalCode,
        ExistingPhone, ExistingEmail, ExistingWebsite,
        ExistingContactPerson, ExistingMobileNo, ExistingFaxNo,
        ExistingOther1, ExistingOther2, ExistingOther3);

    private static string FormatProfile(
        string name, string address, string city, string postalCode,
        string phone, string email, string website,
        string contactPerson, string mobileNo, string faxNo,
        string other1, string other2, string other3)
    {
        // Blank parts are dropped, so a city with an empty postal code yields just the city,
        // without a trailing space.
        var cityPostal = string.Join(" ",
            new[] { city, postalCode }.Where(s => !string.IsNullOrWhiteSpace(s)));

        // Every label line is emitted even when its value is empty, so both profiles have the same
        // twelve lines and line up side by side.
        var lines = new[]
        {
            $"Business: {name}",
            $"Address: {address}",
            $"City/Postal: {cityPostal}",
            $"Phone: {phone}",
            $"Email: {email}",
            $"Website: {website}",
            $"Contact Person: {contactPerson}",
            $"Mobile No.: {mobileNo}",
            $"Fax No.: {faxNo}",
            $"{GARNODOR.Core.Settings.CustomFieldLabels.Current.Other1}: {other1}",
            $"{GARNODOR.Core.Settings.CustomFieldLabels.Current.Other2}: {other2}",
            $"{GARNODOR.Core.Settings.CustomFieldLabels.Current.Other3}: {other3}"
        };

        return string.Join("\n", lines);
    }

    public string ScoreDisplay => match.ScoreDisplay;
    public string MatchReasons => Truncate(string.Join(", ", match.MatchReasons));

    /// <summary>
    /// Null or empty yields an empty string; a 350-character value yields its first 300 characters
    /// followed by an ellipsis.
    /// </summary>
    private static string Truncate(string value, int maxLength = 300)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        if (value.Length > maxLength)
        {
            return value[..maxLength] + "…";
        }

        return value;
    }

    public string RecommendationDisplay => RecommendedDecision switch
    {
        DuplicateMatchDecision.Merge => "Recommended: Merge / Update Existing",
        DuplicateMatchDecision.UpdateExisting => "Recommended: Update Existing",
        DuplicateMatchDecision.CreateNew => "Recommended: Create New",
        _ => "Recommended: Review"
    };

    /// <summary>
    /// Uses the same 0.98 and 0.85 cut-offs as CalculateRecommendedDecision, so the confidence text
    /// and the recommendation always agree.
    /// </summary>
    public string ConfidenceDisplay =>
        match.OverallScore >= 0.98d ? "Very high confidence" :
        match.OverallScore >= 0.85d ? "Review confidence" :
        "Low duplicate confidence";

    public bool UsesExistingBusiness =>
        Decision is DuplicateMatchDecision.Merge or DuplicateMatchDecision.UpdateExisting;

    public DuplicateMatchDecision Decision
    {
        get => decision;
        set
        {
            // An unchanged value returns here, so the match is not rewritten and no dependent
            // notifications are raised.
            if (!SetProperty(ref decision, value))
            {
                return;
            }

            // Keeps the wrapped match in step with the grid, then notifies every computed property
            // that reads Decision, since none of them store a value of their own.
            match.Decision = value;
            OnPropertyChanged(nameof(DecisionDisplay));
            OnPropertyChanged(nameof(IsRecommendedDecision));
            OnPropertyChanged(nameof(DecisionStatusDisplay));
            OnPropertyChanged(nameof(UsesExistingBusiness));
        }
    }

    public ImportUpdateMode UpdateMode
    {
        get => updateMode;
        set
        {
            if (SetProperty(ref updateMode, value))
            {
                OnPropertyChanged(nameof(UpdateModeDisplay));
            }
        }
    }

    public string DecisionDisplay => Decision switch
    {
        DuplicateMatchDecision.Merge => "Merge / Update Existing",
        DuplicateMatchDecision.UpdateExisting => "Update Existing",
        DuplicateMatchDecision.CreateNew => "Create New",
        DuplicateMatchDecision.Ignore => "Skip",
        _ => "Undecided"
    };

    /// <summary>
    /// Shows whether the current decision equals the recommendation or was changed by the user.
    /// </summary>
    public string DecisionStatusDisplay =>
        IsRecommendedDecision
            ? $"{DecisionDisplay} — Recommended"
            : $"{DecisionDisplay} — User override";

    public bool IsRecommendedDecision => Decision == RecommendedDecision;

    public string UpdateModeDisplay => UpdateMode switch
    {
        ImportUpdateMode.FillBlankExistingFieldsOnly => "Fill blank existing fields only",
        _ => "Replace existing values with non-empty incoming values"
    };

    public ICommand MergeCommand { get; }
    public ICommand UpdateCommand { get; }
    public ICommand CreateNewCommand { get; }
    public ICommand IgnoreCommand { get; }
    public ICommand AcceptRecommendationCommand { get; }

    private void SetDecision(DuplicateMatchDecision value)
    {
        Decision = value;
    }

    /// <summary>
    /// Scores of 0.98 or above give Merge, 0.85 up to below 0.98 give UpdateExisting, anything
    /// lower gives CreateNew; Ignore and Undecided are never recommended.
    /// </summary>
    private static DuplicateMatchDecision CalculateRecommendedDecision(double score)
    {
        if (score >= 0.98d)
        {
            return DuplicateMatchDecision.Merge;
        }

        return score >= 0.85d
            ? DuplicateMatchDecision.UpdateExisting
            : DuplicateMatchDecision.CreateNew;
    }
}
