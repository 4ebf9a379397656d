/*
 * Backs the profile screen for one business or person record. It holds the loaded Business, an
 * editable copy of every field in the Edit* properties, and observable collections of notes,
 * follow-ups, key dates, documents, activities and opportunities for the view to bind to.
 * SetBusiness or LoadBusinessAsync sets the record and copies it into the editor, and
 * RefreshCrmAsync then reloads each collection for Business.Id from the CRM, key-date, opportunity
 * and document services. Edits stay in the Edit* properties until SaveBusinessAsync validates them
 * and writes them back through ApplyEditorToBusiness, so cancelling only recopies the record. Most
 * edit, delete and status actions check ICurrentUserService first, then reload the affected
 * collection and the activity timeline, and they raise events for the host to leave the screen or
 * open other editors.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using GARNODOR.App.Commands;
using GARNODOR.App.Helpers;
using GARNODOR.App.Navigation;
using GARNODOR.Core.Crm;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Settings;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.Crm;
using GARNODOR.Services.Identity;
using GARNODOR.Services.Opportunities;

namespace GARNODOR.App.ViewModels.Businesses;

/// <summary>
/// Constructed with the application dialog service, which it passes on to AsyncOperationViewModel.
/// ExecuteBusyAsync, SetProperty and OnPropertyChanged are not declared in this class, so they come
/// from that base chain, and the busy-wrapped save and refresh actions run through
/// ExecuteBusyAsync.
/// </summary>
public class BusinessProfileViewModel : AsyncOperationViewModel
{
    /// <summary>
    /// Sentinel filter value. It is placed first in DocumentFilterCategories and is the starting
    /// DocumentCategoryFilter, and while it is selected ApplyDocumentFilter skips the category
    /// test, so every loaded document passes that step.
    /// </summary>
    private const string AllDocumentsCategory = "All";

    private readonly INavigationService _navigationService;
    private readonly IBusinessCrmService _crmService;
    private readonly ILeadScoringService _leadScoringService;
    private readonly IBusinessService _businessService;
    private readonly IBusinessDocumentService _documentService;
    private readonly GARNODOR.App.Services.IApplicationDialogService _dialogs;
    private readonly ICurrentUserService _currentUserService;
    // Nullable; the Key Dates tab simply stays empty when this service isn't wired up.
    private readonly IKeyDateService? _keyDateService;
    private readonly IOpportunityService _opportunityService;
    /// <summary>
    /// Starts as an empty result so the lead-score display properties have something to read before
    /// any business is scored.
    /// </summary>
    private LeadScoreResult _leadScore = new();
    private Business? _business;
    /// <summary>
    /// Shown until SetBusiness or BeginNewBusiness replaces it. Most actions below end by writing
    /// their own outcome here.
    /// </summary>
    private string _statusMessage = "No business selected.";
    private bool _isEditing;
    private bool _isCreating;
    private bool _isCategoryDropDownOpen;
    private bool _isIndustryDropDownOpen;
    private string _editBusinessName = "";
    /// <summary>
    /// Default editor record type. CopyBusinessToEditor overwrites the field directly with the
    /// normalised type of whatever record is loaded.
    /// </summary>
    private string _editRecordType = "Business";
    private string _editFirstName = "";
    private string _editLastName = "";
    private string _editBusinessNumber = "";
    private string _editCorporationNumber = "";
    private string _editBusinessType = "";
    private string _editAddress = "";
    private string _editStreet = "";
    private string _editCity = "";
    private string _editProvince = "";
    private string _editPostalCode = "";
    private string _editPhone = "";
    private string _editEmail = "";
    private string _editWebsite = "";
    private string _editCategory = "";
    private string _editIndustry = "";
    /// <summary>
    /// Full autofill sources filled by LoadFieldSuggestionsAsync. CategorySuggestions and
    /// IndustrySuggestions hold only the subset that matches the current text.
    /// </summary>
    private readonly List<string> _allCategorySuggestions = new();
    private readonly List<string> _allIndustrySuggestions = new();
    /// <summary>
    /// The last value assigned through the EditCategory and EditIndustry setters. Hover previews
    /// write the backing fields without touching these, so RevertCategoryPreview and
    /// RevertIndustryPreview can restore what was typed.
    /// </summary>
    private string _categoryTextBeforePreview = "";
    private string _industryTextBeforePreview = "";
    private string _editNaicsCode = "";
    private string _editStatus = "";
    private string _editCrmStatus = "";
    private decimal _editEstimatedOpportunityValue;
    private string _editContactPerson = "";
    private string _editMobileNo = "";
    private string _editFaxNo = "";
    private string _editOther1 = "";
    private string _editOther2 = "";
    private string _editOther3 = "";
    private string _editCountry = "";
    private string _editYouTube = "";
    private string _editFacebook = "";
    private string _editWhatsApp = "";
    private string _editInstagram = "";
    private string _editXTwitter = "";
    private string _editLinkedIn = "";
    private string _editTikTok = "";
    private string _editWeChat = "";
    private string _editThreads = "";
    private string _noteText = "";
    private string _followUpType = "Call";
    private string _followUpSubject = "";
    private string _followUpDescription = "";
    /// <summary>
    /// Computed once when the view model is built, and reset to tomorrow again after each
    /// successful AddFollowUpAsync.
    /// </summary>
    private DateTime _followUpDueDate = DateTime.Today.AddDays(1);
    private BusinessFollowUp? _selectedFollowUp;
    private Opportunity? _selectedOpportunity;
    private PagedCollection<BusinessNote>? _notesPage;
    private PagedCollection<BusinessFollowUp>? _followUpsPage;
    private PagedCollection<BusinessDocument>? _filteredDocumentsPage;
    /// <summary>
    /// Has no initializer because the constructor sets it from the document service's first
    /// category.
    /// </summary>
    private string _selectedUploadCategory;
    private string _selectedActivityFilter = "All";
    private PagedCollection<BusinessActivity>? _filteredActivitiesPage;
    private PagedCollection<Opportunity>? _opportunitiesPage;
    /// <summary>
    /// A zeroed summary until UpdateOpportunitySummary replaces it with one computed by
    /// IOpportunityService. This way the pipeline and count displays have values before any
    /// opportunities load.
    /// </summary>
    private OpportunitySummary _opportunitySummary = new(0, 0m, 0m, null);
    private int _selectedTabIndex;
    private PagedCollection<KeyDateRowViewModel>? _keyDatesPage;
    /// <summary>
    /// Id of the key date loaded into the form by EditKeyDate, or 0 for a new one. It becomes the
    /// Id of the saved BusinessKeyDate, chooses the save button text, and decides whether picking a
    /// label resets the recurrence default.
    /// </summary>
    private int _editingKeyDateId;
    private string _keyDateLabel = "Birthday";
    // The chosen date for a key date that doesn't repeat yearly.
    private DateTime? _keyDateDate;
    /// <summary>
    /// Combo-box indexes where -1 means nothing is picked. The month and day number properties add
    /// one, so 0 there means unset.
    /// </summary>
    private int _keyDateMonthIndex = -1;
    private int _keyDateDayIndex = -1;
    private string _keyDateYear = "";
    private bool _keyDateRepeatsYearly = true;
    /// <summary>
    /// Kept as text because it is edited as text. SaveKeyDateAsync parses it and rejects anything
    /// outside 0 to 365.
    /// </summary>
    private string _keyDateRemindDaysBefore = "14";
    private string _keyDateDescription = "";

    /// <summary>
    /// The view model does none of these things itself. The host listens for these events to leave
    /// the screen, compose an email, refresh its lists after a save or delete, and open the
    /// opportunity editor. A null event argument means a new opportunity.
    /// </summary>
    public event Action? BackRequested;
    public event Action? SendEmailRequested;
    public event Action<Business>? BusinessSaved;
    public event Action<int>? BusinessDeleted;
    public event Action<Opportunity?>? OpportunityEditorRequested;
    /// <summary>
    /// Carries the outcome text from ExternalLinkLauncher.TryOpenWebsite, which is also written to
    /// StatusMessage.
    /// </summary>
    public event Action<string>? WebsiteOpenFailed;

    public ObservableCollection<BusinessNote> Notes { get; } = new();
    public ObservableCollection<BusinessFollowUp> FollowUps { get; } = new();
    public ObservableCollection<BusinessDocument> Documents { get; } = new();
    public ObservableCollection<BusinessDocument> FilteredDocuments { get; } = new();
    /// <summary>
    /// Built lazily on first read over FilteredDocuments, so paging follows whatever
    /// ApplyDocumentFilter leaves in that collection.
    /// </summary>
    public PagedCollection<BusinessDocument> FilteredDocumentsPage =>
        _filteredDocumentsPage ??= new PagedCollection<BusinessDocument>(FilteredDocuments, 25);

    // Document Library filter categories: a leading "All" entry ahead of the
    // stage list held by IBusinessDocumentService.
    public IReadOnlyList<string> DocumentFilterCategories { get; }

    /// <summary>
    /// Activities holds everything loaded, including the synthetic origin entry. FilteredActivities
    /// is the subset for SelectedActivityFilter and is rebuilt by ApplyActivityFilter.
    /// </summary>
    public ObservableCollection<BusinessActivity> Activities { get; } = new();
    public ObservableCollection<BusinessActivity> FilteredActivities { get; } = new();
    public PagedCollection<BusinessActivity> FilteredActivitiesPage =>
        _filteredActivitiesPage ??= new PagedCollection<BusinessActivity>(FilteredActivities, 25);
    public ObservableCollection<Opportunity> Opportunities { get; } = new();
    public PagedCollection<Opportunity> OpportunitiesPage =>
        _opportunitiesPage ??= new PagedCollection<Opportunity>(Opportunities, 25);
    /// <summary>
    /// Choices for the new follow-up form. The value picked is passed as the type to
    /// AddFollowUpAsync.
    /// </summary>
    public ObservableCollection<string> FollowUpTypes { get; } = new() { "Call", "Email", "Meeting", "Task", "Reminder" };
    /// <summary>
    /// Timeline filter choices. Each entry except "All" is compared case-insensitively against
    /// BusinessActivity.Type in ApplyActivityFilter.
    /// </summary>
    public ObservableCollection<string> ActivityFilters { get; } = new() { "All", "Opportunity", "Email", "Note", "Follow-up", "Business Record", "Profile", "Import", "System" };
    /// <summary>
    /// Both status lists are copied from the Core catalogs when the view model is built.
    /// </summary>
    public ObservableCollection<string> BusinessStatuses { get; } = new(Core.Crm.BusinessStatusCatalog.All);
    public ObservableCollection<string> CrmStatuses { get; } = new(Core.Crm.CrmStatusCatalog.All);

    /// <summary>Filtered preview of possibly-matching categories.</summary>
    public ObservableCollection<string> CategorySuggestions { get; } = new();

    /// <summary>
    /// Filtered industry matches, filled by ApplyFieldSuggestionFilter whenever EditIndustry is
    /// typed into.
    /// </summary>
    public ObservableCollection<string> IndustrySuggestions { get; } = new();

    /// <summary>
    /// keyDateService is optional. When it is left out, LoadKeyDatesAsync only empties the list,
    /// and SaveKeyDateAsync and DeleteKeyDateAsync return without doing anything.
    /// </summary>
    public BusinessProfileViewModel(
        INavigationService navigationService,
        IBusinessCrmService crmService,
        ILeadScoringService leadScoringService,
        IBusinessService businessService,
        IBusinessDocumentService documentService,
        IOpportunityService opportunityService,
        GARNODOR.App.Services.IApplicationDialogService applicationDialogService,
        ICurrentUserService currentUserService,
        IKeyDateService? keyDateService = null) : base(applicationDialogService)
    {
        _keyDateService = keyDateService;
        _navigationService = navigationService;
        _crmService = crmService;
        _leadScoringService = leadScoringService;
        _businessService = businessService;
        _documentService = documentService;
        _opportunityService = opportunityService;
        _currentUserService = currentUserService;
        _dialogs = applicationDialogService;

        // ToList takes a copy here, unlike DocumentUploadCategories, which reads the service's
        // list on each access.
        DocumentFilterCategories = new[] { AllDocumentsCategory }
            .Concat(documentService.Categories)
            .ToList();
        // The first service category becomes the default upload category, falling back to "Other"
        // when the service offers none.
        _selectedUploadCategory = documentService.Categories.FirstOrDefault() ?? "Other";

        // Command parameters are cast with as, so a missing or wrong-typed parameter arrives as
        // null. Each handler then either falls back to the current selection or stops.
        UploadDocumentCommand = new AsyncRelayCommand(async _ => await UploadDocumentAsync());
        DeleteDocumentCommand = new AsyncRelayCommand(async item => await DeleteDocumentAsync(item as BusinessDocument));
        OpenDocumentCommand = new RelayCommand(item => OpenDocument(item as BusinessDocument));
        BackCommand = new RelayCommand(_ => GoBack());
        EditBusinessCommand = new AsyncRelayCommand(async _ => await BeginEdit());
        // Can-execute depends only on a Business being loaded. The host does the actual email work
        // through SendEmailRequested.
        SendEmailCommand = new RelayCommand(_ => SendEmailRequested?.Invoke(), _ => Business is not null);
        OpenWebsiteCommand = new RelayCommand(_ => OpenWebsite());
        // Disabled while no Business is loaded. DeleteBusinessAsync still checks ownership and
        // asks for confirmation.
        DeleteBusinessCommand = new AsyncRelayCommand(
            async _ => await DeleteBusinessAsync(),
            _ => Business is not null);
        SaveBusinessCommand = new AsyncRelayCommand(async _ => await SaveBusinessAsync());
        CancelEditCommand = new RelayCommand(_ => CancelEdit());
        SaveNoteCommand = new AsyncRelayCommand(async _ => await SaveNoteAsync());
        DeleteNoteCommand = new AsyncRelayCommand(async item => await DeleteNoteAsync(item as BusinessNote));
        AddFollowUpCommand = new AsyncRelayCommand(async _ => await AddFollowUpAsync());
        CompleteFollowUpCommand = new AsyncRelayCommand(async item => await CompleteFollowUpAsync(item as BusinessFollowUp));
        ReopenFollowUpCommand = new AsyncRelayCommand(async item => await ReopenFollowUpAsync(item as BusinessFollowUp));
        DeleteFollowUpCommand = new AsyncRelayCommand(async item => await DeleteFollowUpAsync(item as BusinessFollowUp));
        // These two only raise events. The host shows the editor and can persist the result
        // through SaveFollowUpEditAsync or SaveNoteEditAsync.
        EditFollowUpCommand = new RelayCommand(item => FollowUpEditorRequested?.Invoke(item as BusinessFollowUp));
        EditNoteCommand = new RelayCommand(item => NoteEditorRequested?.Invoke(item as BusinessNote));
        RefreshCrmCommand = new AsyncRelayCommand(async _ => await RefreshCrmAsync());
        SaveKeyDateCommand = new AsyncRelayCommand(async _ => await SaveKeyDateAsync());
        EditKeyDateCommand = new RelayCommand(item => EditKeyDate(item as KeyDateRowViewModel));
        DeleteKeyDateCommand = new AsyncRelayCommand(async item => await DeleteKeyDateAsync(item as KeyDateRowViewModel));
        ClearKeyDateCommand = new RelayCommand(_ => ClearKeyDateForm());
        NewOpportunityCommand = new RelayCommand(_ => RequestOpportunityEditor(null));
        // With no row passed, the opportunity commands act on SelectedOpportunity instead. Null
        // handling then happens inside each target method.
        EditOpportunityCommand = new RelayCommand(item => RequestOpportunityEditor(item as Opportunity ?? SelectedOpportunity));
        DeleteOpportunityCommand = new AsyncRelayCommand(async item => await DeleteOpportunityAsync(item as Opportunity ?? SelectedOpportunity));
        MarkOpportunityWonCommand = new AsyncRelayCommand(async item => await MarkOpportunityAsync(item as Opportunity ?? SelectedOpportunity, won: true));
        MarkOpportunityLostCommand = new AsyncRelayCommand(async item => await MarkOpportunityAsync(item as Opportunity ?? SelectedOpportunity, won: false));
    }

    /// <summary>
    /// Lazily created paged views over Notes and FollowUps. Load methods clear and refill the
    /// underlying collections, so these wrappers are built only once.
    /// </summary>
    public PagedCollection<BusinessNote> NotesPage => _notesPage ??= new PagedCollection<BusinessNote>(Notes, 25);
    public PagedCollection<BusinessFollowUp> FollowUpsPage => _followUpsPage ??= new PagedCollection<BusinessFollowUp>(FollowUps, 25);

    /// <summary>The categories an upload can be filed under.</summary>
    public IReadOnlyList<string> DocumentUploadCategories => _documentService.Categories;

    /// <summary>
    /// Read by UploadDocumentAsync when a file is chosen. Nothing resets it after an upload.
    /// </summary>
    public string SelectedUploadCategory
    {
        get => _selectedUploadCategory;
        set => SetProperty(ref _selectedUploadCategory, value);
    }

    private string _uploadDescription = "";

    /// <summary>
    /// Trimmed and passed to the upload, or passed as null when blank. It is cleared after each
    /// successful upload.
    /// </summary>
    public string UploadDescription
    {
        get => _uploadDescription;
        set => SetProperty(ref _uploadDescription, value);
    }

    private string _documentSearchText = "";

    public string DocumentSearchText
    {
        get => _documentSearchText;
        // Each real change refilters straight away through ApplyDocumentFilter.
        set { if (SetProperty(ref _documentSearchText, value)) ApplyDocumentFilter(); }
    }

    private string _documentCategoryFilter = AllDocumentsCategory;

    public string DocumentCategoryFilter
    {
        get => _documentCategoryFilter;
        // Same immediate refilter as the search text. Any value other than the "All" sentinel is
        // matched exactly against BusinessDocument.Category.
        set { if (SetProperty(ref _documentCategoryFilter, value)) ApplyDocumentFilter(); }
    }

    public ICommand BackCommand { get; }
    public ICommand EditBusinessCommand { get; }
    public ICommand SendEmailCommand { get; }
    public ICommand OpenWebsiteCommand { get; }
    public ICommand DeleteBusinessCommand { get; }

    /// <summary>
    /// Set to 0 by BeginNewBusiness and BeginEdit so the view returns to the first tab when editing
    /// starts.
    /// </summary>
    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set => SetProperty(ref _selectedTabIndex, value);
    }
    public ICommand SaveBusinessCommand { get; }
    public ICommand CancelEditCommand { get; }
    public ICommand SaveNoteCommand { get; }
    public ICommand DeleteNoteCommand { get; }
    public ICommand AddFollowUpCommand { get; }

    /// <summary>
    /// Paged over KeyDates, with 10 passed instead of the 25 used by the other paged lists.
    /// </summary>
    public PagedCollection<KeyDateRowViewModel> KeyDatesPage => _keyDatesPage ??= new PagedCollection<KeyDateRowViewModel>(KeyDates, 10);

    /// <summary>Suggestions for the Label field. It's editable - any other text
    /// is accepted too.</summary>
    public IReadOnlyList<string> KeyDateLabelSuggestions => KeyDateLabels.Suggestions;

    public ICommand SaveKeyDateCommand { get; }
    public ICommand EditKeyDateCommand { get; }
    public ICommand DeleteKeyDateCommand { get; }
    public ICommand ClearKeyDateCommand { get; }

    /// <summary>
    /// Writes from EditKeyDate go to the backing field instead, so loading a saved key date never
    /// triggers the recurrence default below.
    /// </summary>
    public string KeyDateLabel
    {
        get => _keyDateLabel;
        set
        {
            // A null becomes an empty string. An unchanged value stops here, so neither the
            // recurrence default nor the hint notification runs.
            if (!SetProperty(ref _keyDateLabel, value ?? "")) return;
            // Picking a suggestion for a new key date sets a sensible default
            // for whether it recurs. "Other" never resets the user's own choice.
            if (_editingKeyDateId == 0 &&
                KeyDateLabels.IsSuggestion(_keyDateLabel) &&
                !KeyDateLabels.IsOther(_keyDateLabel))
            {
                // Assigned through the property, so the mode switch carries any picked date or
                // month and day across, as it would for a manual toggle.
                KeyDateRepeatsYearly = KeyDateLabels.DefaultRepeatsYearly(_keyDateLabel);
            }

            // The description hint depends on whether the label is "Other", so it must be re-read
            // after every label change.
            OnPropertyChanged(nameof(KeyDateDescriptionHint));
        }
    }

    public string KeyDateDescription
    {
        get => _keyDateDescription;
        set => SetProperty(ref _keyDateDescription, value ?? "");
    }

    /// <summary>So the placeholder says whether a description is required.</summary>
    public string KeyDateDescriptionHint =>
        KeyDateLabels.IsOther(KeyDateLabel) ? "Description (required for Other)" : "Description (optional)";

    /// <summary>
    /// Only used when the key date does not repeat yearly. Switching repeat modes can fill it in or
    /// read from it.
    /// </summary>
    public DateTime? KeyDateDate
    {
        get => _keyDateDate;
        set => SetProperty(ref _keyDateDate, value);
    }

    /// <summary>Twelve month names for "Date Repeats Yearly".</summary>
    public IReadOnlyList<string> KeyDateMonthOptions => KeyDateLabels.MonthNames;

    /// <summary>-1 when nothing has been chosen.</summary>
    public int KeyDateMonthIndex
    {
        get => _keyDateMonthIndex;
        // Anything outside 0 to 11 is stored as -1. For example, 12 or -5 both mean no month
        // chosen.
        set => SetProperty(ref _keyDateMonthIndex, value is >= 0 and <= 11 ? value : -1);
    }

    /// <summary>-1 when nothing has been chosen, same as KeyDateMonthIndex.</summary>
    public int KeyDateDayIndex
    {
        get => _keyDateDayIndex;
        // Indexes 0 to 30 map to days 1 to 31. A day that does not exist in the chosen month is
        // not rejected here. BuildYearlyDate or the one-time conversion deals with it.
        set => SetProperty(ref _keyDateDayIndex, value is >= 0 and <= 30 ? value : -1);
    }

    /// <summary>1-12, or 0 when nothing has been chosen yet.</summary>
    private int KeyDateMonthNumber => KeyDateMonthIndex + 1;

    /// <summary>1-31, or 0 when nothing has been chosen yet.</summary>
    private int KeyDateDayNumber => KeyDateDayIndex + 1;

    /// <summary>Optional year for a date that repeats yearly.</summary>
    public string KeyDateYear
    {
        // A null becomes an empty string. The text is parsed only when switching to one-time mode
        // and when saving.
        get => _keyDateYear;
        set => SetProperty(ref _keyDateYear, value ?? "");
    }

    public bool KeyDateRepeatsYearly
    {
        get => _keyDateRepeatsYearly;
        set
        {
            // An unchanged value stops here, so the visibility notifications at the end are
            // skipped. EditKeyDate raises them itself for that reason.
            if (!SetProperty(ref _keyDateRepeatsYearly, value)) return;

            // Carry the picked calendar date and the month/day/year selection
            // across the two modes so the user never has to re-enter a date just
            // because they changed their mind about repeating it.
            if (value)
            {
                // One-time -> repeating: seed the month/day/year selectors from
                // an earlier one-time pick, if there was one.
                if (_keyDateDate is { } existing && KeyDateMonthNumber == 0)
                {
                    // Seeds only when no month has been picked yet, so an existing month and day
                    // choice is never overwritten. For example, a one-time 2024-03-15 becomes
                    // month index 2, day index 14 and year "2024".
                    KeyDateMonthIndex = existing.Month - 1;
                    KeyDateDayIndex = existing.Day - 1;
                    KeyDateYear = existing.Year.ToString();
                }
            }
            else
            {
                // Repeating -> one-time: derive a specific DateTime from the
                // selected month/day/year, if one wasn't already.
                int? numericYear = int.TryParse(KeyDateYear.Trim(), out var parsedYear) && parsedYear >= 1900 && parsedYear <= 9999
                    ? parsedYear
                    : null;

                // Needs a month, a day, a year that parses between 1900 and 9999, and a day that
                // fits the month. For example, April 31 fails because April has 30 days, and
                // February 29 passes only in a leap year. A date already chosen is kept, and on
                // any failure the date is left empty for the user to pick.
                if (_keyDateDate is null && KeyDateMonthNumber > 0 && KeyDateDayNumber > 0 &&
                    numericYear is { } year && KeyDateDayNumber <= DateTime.DaysInMonth(year, KeyDateMonthNumber))
                {
                    // Built from the one-based numbers, so month index 2 and day index 14 in year
                    // 2024 give March 15, 2024.
                    KeyDateDate = new DateTime(year, KeyDateMonthNumber, KeyDateDayNumber);
                }
            }

            // Both visibilities flip together on every real change of the flag.
            OnPropertyChanged(nameof(KeyDateYearlyPartsVisibility));
            OnPropertyChanged(nameof(KeyDateOneTimeDateVisibility));
        }
    }

    /// <summary>Month, day and optional year selectors - shown only when the
    /// record repeats yearly.</summary>
    public Visibility KeyDateYearlyPartsVisibility => KeyDateRepeatsYearly ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>A single full date - shown only when the record doesn't repeat.</summary>
    public Visibility KeyDateOneTimeDateVisibility => KeyDateRepeatsYearly ? Visibility.Collapsed : Visibility.Visible;

    public string KeyDateRemindDaysBefore
    {
        get => _keyDateRemindDaysBefore;
        set => SetProperty(ref _keyDateRemindDaysBefore, value);
    }

    /// <summary>
    /// Depends on _editingKeyDateId, which is a plain field with no notification, so
    /// RaiseKeyDateProperties re-raises this whenever the form is cleared or loaded.
    /// </summary>
    public string SaveKeyDateButtonText => _editingKeyDateId == 0 ? "Add Key Date" : "Save Key Date";

    /// <summary>
    /// Read through RaiseKeyDateProperties. The collection change alone does not notify this
    /// property.
    /// </summary>
    public int KeyDateCount => KeyDates.Count;

    public string KeyDatesSummary
    {
        get
        {
            // The empty-list message doubles as help text for the tab.
            if (KeyDates.Count == 0)
                return "No key dates yet. Add a birthday, anniversary or renewal and GARNODOR-Pro creates a follow-up before it comes round.";

            // Surface the soonest upcoming one first - a one-time (non-repeating)
            // date that has already passed is excluded, since its Next is null.
            var soonest = KeyDates
                .Where(k => k.Next is not null)
                .OrderBy(k => k.Next)
                .FirstOrDefault();
            // Ordering by the nullable Next after dropping nulls picks the earliest upcoming date.
            // When every row's Next is null, the "all passed" text is shown instead.
            return soonest is not null
                ? $"Next: {soonest.Label}, {soonest.NextDisplay}."
                : "All key dates have passed.";
        }
    }
    public ICommand CompleteFollowUpCommand { get; }
    public ICommand ReopenFollowUpCommand { get; }
    public ICommand DeleteFollowUpCommand { get; }

    // Document Library commands and actions
    public ICommand UploadDocumentCommand { get; }
    public ICommand DeleteDocumentCommand { get; }
    public ICommand OpenDocumentCommand { get; }
    public ICommand EditFollowUpCommand { get; }
    public ICommand EditNoteCommand { get; }
    public event Action<BusinessFollowUp?>? FollowUpEditorRequested;
    public event Action<BusinessNote?>? NoteEditorRequested;
    public ICommand RefreshCrmCommand { get; }
    public ICommand NewOpportunityCommand { get; }
    public ICommand EditOpportunityCommand { get; }
    public ICommand DeleteOpportunityCommand { get; }
    public ICommand MarkOpportunityWonCommand { get; }
    public ICommand MarkOpportunityLostCommand { get; }

    /// <summary>
    /// The private setter means the record is only replaced through SetBusiness, BeginNewBusiness
    /// or CancelEdit. A real change re-raises every display property derived from it.
    /// </summary>
    public Business? Business
    {
        get => _business;
        private set
        {
            // When the same instance is assigned again, SetProperty reports no change. Code that
            // mutates the record in place calls RaiseBusinessProperties itself.
            if (SetProperty(ref _business, value))
            {
                RaiseBusinessProperties();
            }
        }
    }

    /// <summary>
    /// Recalculated after loading, saving and each opportunity summary update. A real change
    /// refreshes the score, completeness, rating, summary and missing-data text.
    /// </summary>
    public LeadScoreResult LeadScore
    {
        get => _leadScore;
        private set
        {
            if (SetProperty(ref _leadScore, value))
            {
                RaiseLeadProperties();
            }
        }
    }

    /// <summary>
    /// Public setter, so the host can also write status text here.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Drives IsReadOnlyMode and EditButtonText, which both depend only on this flag.
    /// </summary>
    public bool IsEditing
    {
        get => _isEditing;
        private set
        {
            if (SetProperty(ref _isEditing, value))
            {
                OnPropertyChanged(nameof(IsReadOnlyMode));
                OnPropertyChanged(nameof(EditButtonText));
            }
        }
    }

    /// <summary>
    /// Drives the editor title, the save button text and whether the Edit button is shown, which is
    /// hidden while creating.
    /// </summary>
    public bool IsCreating
    {
        get => _isCreating;
        private set
        {
            if (SetProperty(ref _isCreating, value))
            {
                OnPropertyChanged(nameof(EditorTitle));
                OnPropertyChanged(nameof(SaveButtonText));
                OnPropertyChanged(nameof(EditButtonVisibility));
            }
        }
    }

    /// <summary>
    /// Simple inverse of IsEditing, notified from the IsEditing setter.
    /// </summary>
    public bool IsReadOnlyMode => !IsEditing;
    public string EditButtonText => IsEditing ? "Editing" : "Edit Business";
    /// <summary>
    /// Depends on both IsCreating and the editor record type, so it is raised from both setters and
    /// from CopyBusinessToEditor.
    /// </summary>
    public string EditorTitle => IsCreating
        ? (EditIsPerson ? "Enter New Person" : "Enter New Business")
        : (EditIsPerson ? "Edit Person Record" : "Edit Business Record");
    /// <summary>
    /// When editing an existing record, the text stays "Save Changes" whatever its type.
    /// </summary>
    public string SaveButtonText => IsCreating
        ? (EditIsPerson ? "Create Person" : "Create Business")
        : "Save Changes";
    /// <summary>
    /// Collapsed while creating, because there is no saved record to start editing.
    /// </summary>
    public Visibility EditButtonVisibility => IsCreating ? Visibility.Collapsed : Visibility.Visible;

    public string EditBusinessName
    {
        get => _editBusinessName;
        set => SetProperty(ref _editBusinessName, value);
    }

    /// <summary>
    /// The view's writes pass through RecordTypes.Normalize before comparison, so the person and
    /// business checks below compare normalised values.
    /// </summary>
    public string EditRecordType
    {
        get => _editRecordType;
        set
        {
            var normalised = RecordTypes.Normalize(value);
            // Captured before the assignment, because the name carry-over below needs the type the
            // editor had before this change.
            var previous = _editRecordType;

            // If normalising produces the value already held, nothing below runs: no name
            // carry-over and no notifications.
            if (!SetProperty(ref _editRecordType, normalised))
            {
                return;
            }

            // Converting keeps whatever name was already typed: switching to
            // Person splits it across First/Last, and back again recombines
            // it, so switching your mind costs nothing.
            if (normalised == "Person" && previous != "Person"
                && string.IsNullOrWhiteSpace(EditFirstName) && string.IsNullOrWhiteSpace(EditLastName))
            {
                // Only fills First and Last when both are blank, so names the user already typed
                // are not overwritten by RecordTypes.SplitName.
                var (first, last) = RecordTypes.SplitName(EditBusinessName);
                EditFirstName = first;
                EditLastName = last;
            }
            else if (normalised == "Business" && previous == "Person"
                     && string.IsNullOrWhiteSpace(EditBusinessName))
            {
                // Recombines only when Business Name is blank, so an existing business name is
                // kept when switching back from Person.
                EditBusinessName = RecordTypes.ComposeName(EditFirstName, EditLastName);
            }

            // Every property that reads the record type is re-raised, because none of them has its
            // own backing field.
            OnPropertyChanged(nameof(EditIsPerson));
            OnPropertyChanged(nameof(EditIsBusiness));
            OnPropertyChanged(nameof(EditPersonFieldsVisibility));
            OnPropertyChanged(nameof(EditBusinessFieldsVisibility));
            OnPropertyChanged(nameof(EditorTitle));
            OnPropertyChanged(nameof(SaveButtonText));
        }
    }

    public bool EditIsPerson
    {
        // Derived from the editor's record type, not from the saved Business. IsPersonRecord gives
        // the saved one.
        get => RecordTypes.IsPerson(EditRecordType);
        // Setting false does nothing, so a pair of mutually exclusive controls can bind to these
        // two properties without the false side undoing the choice.
        set { if (value) EditRecordType = "Person"; }
    }

    public bool EditIsBusiness
    {
        get => !EditIsPerson;
        set { if (value) EditRecordType = "Business"; }
    }

    public string EditFirstName
    {
        get => _editFirstName;
        set => SetProperty(ref _editFirstName, value);
    }

    public string EditLastName
    {
        get => _editLastName;
        set => SetProperty(ref _editLastName, value);
    }

    /// <summary>
    /// These two visibilities swap which name fields the editor shows. ValidateEditor checks the
    /// same split.
    /// </summary>
    public Visibility EditPersonFieldsVisibility => EditIsPerson ? Visibility.Visible : Visibility.Collapsed;
    public Visibility EditBusinessFieldsVisibility => EditIsPerson ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Reads the saved record, so BusinessOnlyVisibility and RecordTypeDisplay change only after a
    /// save or load, not while the editor type is being switched.
    /// </summary>
    public bool IsPersonRecord => Business?.IsPerson ?? false;
    public Visibility BusinessOnlyVisibility => IsPersonRecord ? Visibility.Collapsed : Visibility.Visible;
    public string RecordTypeDisplay => IsPersonRecord ? "Person" : "Business";

    public string EditBusinessNumber
    {
        get => _editBusinessNumber;
        set => SetProperty(ref _editBusinessNumber, value);
    }

    public string EditCorporationNumber
    {
        get => _editCorporationNumber;
        set => SetProperty(ref _editCorporationNumber, value);
    }

    public string EditBusinessType
    {
        get => _editBusinessType;
        set => SetProperty(ref _editBusinessType, value);
    }

    public string EditAddress
    {
        get => _editAddress;
        set => SetProperty(ref _editAddress, value);
    }

    public string EditStreet
    {
        get => _editStreet;
        set => SetProperty(ref _editStreet, value);
    }

    public string EditCity
    {
        get => _editCity;
        set => SetProperty(ref _editCity, value);
    }

    public string EditProvince
    {
        get => _editProvince;
        set => SetProperty(ref _editProvince, value);
    }

    public string EditPostalCode
    {
        get => _editPostalCode;
        set => SetProperty(ref _editPostalCode, value);
    }

    public string EditPhone
    {
        get => _editPhone;
        set => SetProperty(ref _editPhone, value);
    }

    public string EditEmail
    {
        get => _editEmail;
        set => SetProperty(ref _editEmail, value);
    }

    public string EditWebsite
    {
        get => _editWebsite;
        set => SetProperty(ref _editWebsite, value);
    }

    /// <summary>
    /// Unlike most Edit* properties, this setter also drives the suggestion drop-down.
    /// </summary>
    public string EditCategory
    {
        get => _editCategory;
        set
        {
            // No change means no refilter, so retyping the same text leaves the drop-down as it
            // is.
            if (!SetProperty(ref _editCategory, value)) return;
            // A typed value is what a hover preview reverts to.
            _categoryTextBeforePreview = value;
            // Opens the drop-down only when there are matches and they are not a single exact
            // match. See ApplyFieldSuggestionFilter.
            IsCategoryDropDownOpen = ApplyFieldSuggestionFilter(_allCategorySuggestions, CategorySuggestions, value);
        }
    }

    public string EditIndustry
    {
        get => _editIndustry;
        set
        {
            if (!SetProperty(ref _editIndustry, value)) return;
            // Same pattern as EditCategory: remember the typed text, then refilter the industry
            // suggestions and open or close the drop-down.
            _industryTextBeforePreview = value;
            IsIndustryDropDownOpen = ApplyFieldSuggestionFilter(_allIndustrySuggestions, IndustrySuggestions, value);
        }
    }

    /// <summary>Hover-preview from the suggestion drop-down - updates the box
    /// without re-filtering (hovering shouldn't shrink the list).</summary>
    public void PreviewCategorySuggestion(string value) => SetProperty(ref _editCategory, value, nameof(EditCategory));
    /// <summary>
    /// Writes the backing field while raising EditIndustry, so the text box updates but
    /// _industryTextBeforePreview and the suggestion list stay as typed.
    /// </summary>
    public void PreviewIndustrySuggestion(string value) => SetProperty(ref _editIndustry, value, nameof(EditIndustry));

    /// <summary>Mouse-left-the-drop-down: revert to what was last explicitly
    /// typed, then close.</summary>
    public void RevertCategoryPreview()
    {
        // Goes through the setter, which refilters and may reopen the drop-down, so the explicit
        // close below must come after it.
        EditCategory = _categoryTextBeforePreview;
        IsCategoryDropDownOpen = false;
    }

    /// <summary>
    /// Industry mirror of RevertCategoryPreview, with the same ordering of restore and then close.
    /// </summary>
    public void RevertIndustryPreview()
    {
        EditIndustry = _industryTextBeforePreview;
        IsIndustryDropDownOpen = false;
    }

    /// <summary>
    /// Set mainly from filtering results. The revert methods force it closed.
    /// </summary>
    public bool IsCategoryDropDownOpen
    {
        get => _isCategoryDropDownOpen;
        set => SetProperty(ref _isCategoryDropDownOpen, value);
    }

    public bool IsIndustryDropDownOpen
    {
        get => _isIndustryDropDownOpen;
        set => SetProperty(ref _isIndustryDropDownOpen, value);
    }

    public string EditNaicsCode
    {
        get => _editNaicsCode;
        set => SetProperty(ref _editNaicsCode, value);
    }

    public string EditStatus
    {
        get => _editStatus;
        set => SetProperty(ref _editStatus, value);
    }

    public string EditCrmStatus
    {
        get => _editCrmStatus;
        set => SetProperty(ref _editCrmStatus, value);
    }

    /// <summary>
    /// ValidateEditor rejects negative values. BuildChangeSummary logs changes to it in currency
    /// format.
    /// </summary>
    public decimal EditEstimatedOpportunityValue
    {
        get => _editEstimatedOpportunityValue;
        set => SetProperty(ref _editEstimatedOpportunityValue, value);
    }

    public string EditContactPerson
    {
        get => _editContactPerson;
        set => SetProperty(ref _editContactPerson, value);
    }

    public string EditMobileNo
    {
        get => _editMobileNo;
        set => SetProperty(ref _editMobileNo, value);
    }

    public string EditFaxNo
    {
        get => _editFaxNo;
        set => SetProperty(ref _editFaxNo, value);
    }

    public string EditOther1
    {
        get => _editOther1;
        set => SetProperty(ref _editOther1, value);
    }

    public string EditOther2
    {
        get => _editOther2;
        set => SetProperty(ref _editOther2, value);
    }

    public string EditOther3
    {
        get => _editOther3;
        set => SetProperty(ref _editOther3, value);
    }

    public string EditCountry
    {
        get => _editCountry;
        set => SetProperty(ref _editCountry, value);
    }

    public string EditYouTube
    {
        get => _editYouTube;
        set => SetProperty(ref _editYouTube, value);
    }

    public string EditFacebook
    {
        get => _editFacebook;
        set => SetProperty(ref _editFacebook, value);
    }

    public string EditWhatsApp
    {
        get => _editWhatsApp;
        set => SetProperty(ref _editWhatsApp, value);
    }

    public string EditInstagram
    {
        get => _editInstagram;
        set => SetProperty(ref _editInstagram, value);
    }

    public string EditXTwitter
    {
        get => _editXTwitter;
        set => SetProperty(ref _editXTwitter, value);
    }

    public string EditLinkedIn
    {
        get => _editLinkedIn;
        set => SetProperty(ref _editLinkedIn, value);
    }

    public string EditTikTok
    {
        get => _editTikTok;
        set => SetProperty(ref _editTikTok, value);
    }

    public string EditWeChat
    {
        get => _editWeChat;
        set => SetProperty(ref _editWeChat, value);
    }

    public string EditThreads
    {
        get => _editThreads;
        set => SetProperty(ref _editThreads, value);
    }

    public string NoteText
    {
        get => _noteText;
        set => SetProperty(ref _noteText, value);
    }

    public string FollowUpType
    {
        get => _followUpType;
        set => SetProperty(ref _followUpType, value);
    }

    public string FollowUpSubject
    {
        get => _followUpSubject;
        set => SetProperty(ref _followUpSubject, value);
    }

    public string FollowUpDescription
    {
        get => _followUpDescription;
        set => SetProperty(ref _followUpDescription, value);
    }

    /// <summary>
    /// Starts at tomorrow and is passed as-is to AddFollowUpAsync on the CRM service.
    /// </summary>
    public DateTime FollowUpDueDate
    {
        get => _followUpDueDate;
        set => SetProperty(ref _followUpDueDate, value);
    }

    /// <summary>
    /// Fallback target for the complete, reopen and delete follow-up actions when no item is
    /// passed.
    /// </summary>
    public BusinessFollowUp? SelectedFollowUp
    {
        get => _selectedFollowUp;
        set => SetProperty(ref _selectedFollowUp, value);
    }

    /// <summary>
    /// Fallback target for the opportunity commands when they are invoked without a row.
    /// </summary>
    public Opportunity? SelectedOpportunity
    {
        get => _selectedOpportunity;
        set => SetProperty(ref _selectedOpportunity, value);
    }

    public string SelectedActivityFilter
    {
        get => _selectedActivityFilter;
        // A real change rebuilds FilteredActivities straight away. The opportunity save and mark
        // actions rely on this when they reset the filter to "All".
        set { if (SetProperty(ref _selectedActivityFilter, value)) ApplyActivityFilter(); }
    }

    /// <summary>
    /// Falls back to a generic heading while no record is loaded.
    /// </summary>
    public string BusinessName => Business?.BusinessName ?? "Business Profile";
    /// <summary>
    /// Gives "CRM status / status" when a record is loaded, and an empty string otherwise.
    /// </summary>
    public string StatusDisplay => Business is null ? "" : $"{Business.CrmStatus} / {Business.Status}";
    public bool HasStatusBadges => Business is not null;
    /// <summary>
    /// Shows "(none)" for a blank or missing status instead of an empty badge.
    /// </summary>
    public string StatusBadgeText => string.IsNullOrWhiteSpace(Business?.Status) ? "(none)" : Business.Status;
    public string CrmStatusBadgeText => string.IsNullOrWhiteSpace(Business?.CrmStatus) ? "(none)" : Business.CrmStatus;
    /// <summary>
    /// "C" formats with the current culture's currency. No record counts as zero.
    /// </summary>
    public string ManualEstimateDisplay => (Business?.EstimatedOpportunityValue ?? 0m).ToString("C");
    /// <summary>
    /// Reads the same pipeline value as PipelineValueDisplay, and both are raised from
    /// UpdateOpportunitySummary.
    /// </summary>
    public string OpportunityDisplay => _opportunitySummary.PipelineValue.ToString("C");
    public string SourceDisplay => Business?.Source ?? "";
    /// <summary>
    /// Blank parts are skipped before joining. For example, Category "Retail" with a blank Industry
    /// shows "Retail", not "Retail / ".
    /// </summary>
    public string CategoryDisplay => Business is null ? "" : string.Join(" / ", new[] { Business.Category, Business.Industry }.Where(x => !string.IsNullOrWhiteSpace(x)));
    /// <summary>
    /// Street is not part of this line. For example, Address "12 Main St", City "Springfield", a
    /// blank Province and PostalCode "A1A" show "12 Main St, Springfield, A1A".
    /// </summary>
    public string AddressDisplay => Business is null ? "" : string.Join(", ", new[] { Business.Address, Business.City, Business.Province, Business.PostalCode }.Where(x => !string.IsNullOrWhiteSpace(x)));
    public string ContactDisplay => Business is null ? "" : string.Join(" | ", new[] { Business.Phone, Business.Email, Business.Website }.Where(x => !string.IsNullOrWhiteSpace(x)));
    /// <summary>
    /// Any status other than "Completed", compared case-insensitively, counts as open.
    /// </summary>
    public int OpenFollowUpCount => FollowUps.Count(x => !string.Equals(x.Status, "Completed", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Compares dates only, so a follow-up due today is not overdue until tomorrow.
    /// </summary>
    public int OverdueFollowUpCount => FollowUps.Count(x => !string.Equals(x.Status, "Completed", StringComparison.OrdinalIgnoreCase) && x.DueAt.Date < DateTime.Today);
    public string OpenFollowUpCountDisplay => OpenFollowUpCount.ToString("N0");
    public string OverdueFollowUpCountDisplay => OverdueFollowUpCount.ToString("N0");
    public string LeadScoreDisplay => LeadScore.Score.ToString("N0");
    public string CompletenessDisplay => $"{LeadScore.CompletenessPercent:N0}%";
    public string LeadRatingDisplay => LeadScore.Rating;
    public string LeadSummary => LeadScore.Summary;
    public string OpenOpportunityCountDisplay => _opportunitySummary.OpenCount.ToString("N0");
    public string PipelineValueDisplay => _opportunitySummary.PipelineValue.ToString("C");
    public string WeightedPipelineDisplay => _opportunitySummary.WeightedPipeline.ToString("C");
    /// <summary>
    /// An em dash stands in when no expected close date is present.
    /// </summary>
    public string NextExpectedCloseDisplay => _opportunitySummary.NextExpectedClose?.ToString("yyyy-MM-dd") ?? "—";
    /// <summary>
    /// Lists the lead score's missing fields, or a reassurance when there are none.
    /// </summary>
    public string MissingDataDisplay => LeadScore.MissingData.Count == 0 ? "No major data gaps." : "Missing: " + string.Join(", ", LeadScore.MissingData);

    /// <summary>
    /// Only sets up the record and the editor. It does not load notes, follow-ups or other
    /// collections; LoadBusinessAsync follows it with RefreshCrmAsync for that.
    /// </summary>
    public void SetBusiness(Business selectedBusiness)
    {
        IsCreating = false;
        // Clears any half-filled key date left from the previous record before the new one is
        // shown.
        ClearKeyDateForm();
        Business = selectedBusiness;
        // Scored immediately from the record's own fields. UpdateOpportunitySummary rescores after
        // opportunities load.
        LeadScore = _leadScoringService.Calculate(selectedBusiness);
        CopyBusinessToEditor(selectedBusiness);
        IsEditing = false;
        // Left as a loading message for the caller. LoadBusinessAsync replaces it when loading
        // finishes.
        StatusMessage = $"Loading CRM data for {selectedBusiness.BusinessName}...";
    }

    public void BeginNewBusiness(string? recordType = null)
    {
        // Ensure any data from a previously-loaded business is cleared
        Notes.Clear();
        // Every collection is emptied here because RefreshCrmAsync is not run for a record that
        // has not been saved yet.
        FollowUps.Clear();
        KeyDates.Clear();
        ClearKeyDateForm();
        Activities.Clear();
        FilteredActivities.Clear();
        Documents.Clear();
        FilteredDocuments.Clear();
        Opportunities.Clear();
        // Recomputes the summary from the now-empty opportunity list, so the pipeline displays
        // drop to zero.
        UpdateOpportunitySummary();

        // No Id is set here. SaveKeyDateAsync and RequestOpportunityEditor refuse a record whose
        // Id shows it has not been saved, until SaveBusinessAsync adds it.
        Business = new Business
        {
            Status = "Active",
            CrmStatus = "New",
            Source = "Manual Entry",
            RecordType = RecordTypes.Normalize(recordType),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        // A blank score instead of a calculated one for the empty record.
        LeadScore = new LeadScoreResult();
        CopyBusinessToEditor(Business);
        // Creating mode must be on before the first save, since SaveBusinessAsync reads IsCreating
        // to choose between add and update.
        IsCreating = true;
        IsEditing = true;
        SelectedTabIndex = 0;
        StatusMessage = Business.IsPerson
            ? "Enter the person's information and choose Create Person."
            : "Enter the business information and choose Create Business.";
        // Fire-and-forget is fine here: the existing set is just autofill
        // source material.
        _ = LoadFieldSuggestionsAsync();
    }

    /// <summary>
    /// Both queries must succeed before either list is replaced, so a failure leaves the previous
    /// suggestions in place.
    /// </summary>
    private async Task LoadFieldSuggestionsAsync()
    {
        try
        {
            var categories = await _businessService.GetDistinctCategoriesAsync();
            var industries = await _businessService.GetDistinctIndustriesAsync();

            _allCategorySuggestions.Clear();
            // Categories pass through IndustryCategories.WithStarters before being stored.
            // Industries are stored as returned.
            _allCategorySuggestions.AddRange(IndustryCategories.WithStarters(categories));

            _allIndustrySuggestions.Clear();
            _allIndustrySuggestions.AddRange(industries);
        }
        catch
        {
            // Autofill is a convenience - a failed query must never block
            // creating or viewing a record.
        }
    }

    /// <summary>Shared drop-down filtering - case-insensitive Contains, with an
    /// empty query showing nothing, and the drop-down suppressed for an exact
    /// single match (nothing left to choose).</summary>
    private static bool ApplyFieldSuggestionFilter(List<string> source, ObservableCollection<string> target, string filterText)
    {
        // A null becomes empty and the text is trimmed, so whitespace alone shows no suggestions.
        var query = (filterText ?? "").Trim();
        // Case-insensitive substring match. For example, with the source "Retail", "Retail Food",
        // "Auto", the query "retail" keeps the first two and the method returns true.
        var filtered = query.Length == 0
            ? new List<string>()
            : source.Where(x => x.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

        target.Clear();

        foreach (var suggestion in filtered)
        {
            target.Add(suggestion);
        }

        // A single match equal to the query ignoring case returns false. For example, typing
        // "auto" with only "Auto" matching closes the drop-down, because nothing is left to
        // choose.
        return filtered.Count > 0 && !(filtered.Count == 1 && string.Equals(filtered[0], query, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Order matters: set the record, load every collection, log that the profile was opened, then
    /// reload activities so that new entry appears on the timeline.
    /// </summary>
    public async Task LoadBusinessAsync(Business selectedBusiness)
    {
        SetBusiness(selectedBusiness);
        await RefreshCrmAsync();
        // Every profile opening is logged under the current username.
        await _crmService.RecordActivityAsync(selectedBusiness.Id, "Profile", "Business profile opened", "Business profile was opened.", _currentUserService.Username);
        await LoadActivitiesAsync();
        StatusMessage = $"Loaded profile for {selectedBusiness.BusinessName}.";
    }

    /// <summary>
    /// Does nothing without a loaded record. Ownership is checked before any editor state changes.
    /// </summary>
    private async Task BeginEdit()
    {
        if (Business is null)
        {
            return;
        }

        // Uses the record's creator, so someone who is neither the creator nor allowed by
        // CanModify gets a warning and stays read-only.
        if (!_currentUserService.CanModify(Business.CreatedBy))
        {
            await _dialogs.ShowWarningAsync("Access Restricted", "Only the business's creator or an Administrator can edit this record.");
            return;
        }

        // Recopies the saved record first, so edits left from an earlier cancelled or partial
        // session are discarded.
        CopyBusinessToEditor(Business);
        IsEditing = true;
        SelectedTabIndex = 0; // Switch to the Business Details tab when editing
        StatusMessage = "Edit the business fields, then choose Save Changes or Cancel.";
        // Fire-and-forget, mirroring BeginNewBusiness - the existing set is
        // just autofill source material and must never block editing.
        _ = LoadFieldSuggestionsAsync();
    }

    /// <summary>
    /// Creating and editing are undone differently: a new record is thrown away and the host is
    /// asked to leave, while an existing one is recopied into the editor.
    /// </summary>
    private void CancelEdit()
    {
        // The unsaved record is dropped by setting Business to null before BackRequested fires.
        if (IsCreating)
        {
            IsCreating = false;
            IsEditing = false;
            Business = null;
            StatusMessage = "New business entry cancelled.";
            BackRequested?.Invoke();
            return;
        }

        // Restores every Edit* field from the saved record so nothing typed survives.
        if (Business is not null)
        {
            CopyBusinessToEditor(Business);
        }

        IsEditing = false;
        StatusMessage = "Business changes cancelled.";
    }

    /// <summary>
    /// Runs inside ExecuteBusyAsync with a busy message. Any check that fails returns before the
    /// record is touched.
    /// </summary>
    private Task SaveBusinessAsync() => ExecuteBusyAsync("Saving business changes...", async cancellationToken =>
    {
        if (Business is null)
        {
            return;
        }

        // Validation runs before the permission check, so even an unauthorised user sees field
        // errors first.
        var validationError = ValidateEditor();
        if (validationError is not null)
        {
            await _dialogs.ShowWarningAsync("Business validation", validationError);
            return;
        }

        // Captured before IsCreating is cleared further down, so the final status text and the add
        // or update branch use the starting mode.
        var creating = IsCreating;
        if (!creating && !_currentUserService.CanModify(Business.CreatedBy))
        {
            await _dialogs.ShowWarningAsync("Access Restricted", "Only the business's creator or an Administrator can edit this record.");
            return;
        }
        // Must be built before ApplyEditorToBusiness, because after that the record and the editor
        // hold the same values and no differences would be found.
        var changeSummary = creating ? "" : BuildChangeSummary(Business);
        // Writes into the same Business instance the view is bound to. The display properties are
        // refreshed explicitly further down.
        ApplyEditorToBusiness(Business);
        Business.UpdatedAt = DateTime.UtcNow;

        if (creating)
        {
            // Creation time and creator are set only for a new record. CreatedBy is what later
            // CanModify checks compare against.
            Business.CreatedAt = DateTime.UtcNow;
            Business.CreatedBy = _currentUserService.Username;
            // Keeps an existing source and fills in "Manual Entry" only when the source is blank.
            Business.Source = string.IsNullOrWhiteSpace(Business.Source) ? "Manual Entry" : Business.Source;
            // The creation activity is recorded after AddAsync, using the record's Id as it stands
            // after the add.
            await _businessService.AddAsync(Business);
            await _crmService.RecordActivityAsync(Business.Id, "Business Record", "Business manually created", "Business record was created through manual entry.", _currentUserService.Username);
        }
        else
        {
            await _businessService.UpdateAsync(Business);
            // The activity text is the change summary, or a fixed note when only whitespace
            // differed or nothing changed.
            await _crmService.RecordActivityAsync(Business.Id, "Business Record", "Business profile manually updated", string.IsNullOrWhiteSpace(changeSummary) ? "Business profile was saved with no material field changes." : changeSummary, _currentUserService.Username);
        }
        // Rescored from the saved values so the lead panel matches what was stored.
        LeadScore = _leadScoringService.Calculate(Business);
        IsCreating = false;
        IsEditing = false;
        // Needed because the Business reference did not change, so its setter would not notify.
        RaiseBusinessProperties();
        await LoadActivitiesAsync();
        StatusMessage = creating
            ? (Business.IsPerson ? "New person created successfully." : "New business created successfully.")
            : "Changes saved successfully.";
        // Raised last, after the activity list is reloaded, so the host gets the saved record.
        BusinessSaved?.Invoke(Business);
    });

    /// <summary>
    /// Only reports when the launcher fails. On success the status message is left unchanged.
    /// </summary>
    private void OpenWebsite()
    {
        if (!ExternalLinkLauncher.TryOpenWebsite(Business?.Website, out var outcome))
        {
            StatusMessage = outcome;
            WebsiteOpenFailed?.Invoke(outcome);
        }
    }

    /// <summary>
    /// Returns the first problem found, checking name, then email, then estimate, or null when the
    /// editor can be saved.
    /// </summary>
    private string? ValidateEditor()
    {
        // A person's name lives in First/Last rather than Business Name, which
        // is composed from them on save.
        if (EditIsPerson)
        {
            // A person needs at least one of first or last name. For example, only "Smith" in last
            // name passes.
            if (string.IsNullOrWhiteSpace(EditFirstName) && string.IsNullOrWhiteSpace(EditLastName))
            {
                return "Enter a first or last name.";
            }
        }
        else if (string.IsNullOrWhiteSpace(EditBusinessName))
        {
            return "Business Name is required.";
        }

        // Only checks for an "@" in a non-blank email. For example, "sales.example" fails while
        // "a@b" passes.
        if (!string.IsNullOrWhiteSpace(EditEmail) && !EditEmail.Contains('@'))
        {
            return "Enter a valid email address.";
        }

        if (EditEstimatedOpportunityValue < 0)
        {
            return "Manual Estimate cannot be negative.";
        }

        return null;
    }

    /// <summary>
    /// Used on load, on edit start and on cancel, so it must overwrite every Edit* property that
    /// ApplyEditorToBusiness reads.
    /// </summary>
    private void CopyBusinessToEditor(Business source)
    {
        EditBusinessName = source.BusinessName;
        EditFirstName = source.FirstName;
        EditLastName = source.LastName;
        // Written to the backing field instead of the setter, so loading a record never runs the
        // name split or recombine logic. The notifications below stand in for what the setter
        // would raise.
        _editRecordType = RecordTypes.Normalize(source.RecordType);
        OnPropertyChanged(nameof(EditRecordType));
        OnPropertyChanged(nameof(EditIsPerson));
        OnPropertyChanged(nameof(EditIsBusiness));
        OnPropertyChanged(nameof(EditPersonFieldsVisibility));
        OnPropertyChanged(nameof(EditBusinessFieldsVisibility));
        OnPropertyChanged(nameof(EditorTitle));
        OnPropertyChanged(nameof(SaveButtonText));
        EditBusinessNumber = source.BusinessNumber;
        EditCorporationNumber = source.CorporationNumber;
        EditBusinessType = source.BusinessType;
        EditAddress = source.Address;
        EditStreet = source.Street;
        EditCity = source.City;
        EditProvince = source.Province;
        EditPostalCode = source.PostalCode;
        EditPhone = source.Phone;
        EditEmail = source.Email;
        EditWebsite = source.Website;
        // Going through the EditCategory and EditIndustry setters also refilters the suggestions
        // and may open a drop-down, using whatever suggestion lists are loaded at that moment.
        EditCategory = source.Category;
        EditIndustry = source.Industry;
        EditNaicsCode = source.NaicsCode;
        EditStatus = source.Status;
        EditCrmStatus = source.CrmStatus;
        EditEstimatedOpportunityValue = source.EstimatedOpportunityValue;
        EditContactPerson = source.ContactPerson;
        EditMobileNo = source.MobileNo;
        EditFaxNo = source.FaxNo;
        EditOther1 = source.Other1;
        EditOther2 = source.Other2;
        EditOther3 = source.Other3;
        EditCountry = source.Country;
        EditYouTube = source.YouTube;
        EditFacebook = source.Facebook;
        EditWhatsApp = source.WhatsApp;
        EditInstagram = source.Instagram;
        EditXTwitter = source.XTwitter;
        EditLinkedIn = source.LinkedIn;
        EditTikTok = source.TikTok;
        EditWeChat = source.WeChat;
        EditThreads = source.Threads;
    }

    /// <summary>
    /// Copies the editor into the record, trimming text fields. Which name and identifier fields
    /// are kept depends on the record type.
    /// </summary>
    private void ApplyEditorToBusiness(Business target)
    {
        // Set first, because the IsPerson branch below reads the record after this assignment.
        target.RecordType = RecordTypes.Normalize(EditRecordType);

        if (target.IsPerson)
        {
            // BusinessName stays the single key used by every list - it's just
            // composed from the two fields here rather than typed, so the person
            // always has one.
            target.FirstName = EditFirstName.Trim();
            // Business Name is composed from the trimmed names. For example, first "Ana" and a
            // blank last name give whatever RecordTypes.ComposeName returns for that pair.
            target.LastName = EditLastName.Trim();
            target.BusinessName = RecordTypes.ComposeName(target.FirstName, target.LastName);

            // Person records don't carry corporate identifiers or a company type.
            target.BusinessNumber = "";
            // Any business number, corporation number or type typed earlier is discarded when
            // saving a person.
            target.CorporationNumber = "";
            target.BusinessType = "";
        }
        else
        {
            // The reverse of the person branch: a business record stores no first or last name.
            target.FirstName = "";
            target.LastName = "";
            target.BusinessName = EditBusinessName.Trim();
            target.BusinessNumber = EditBusinessNumber.Trim();
            target.CorporationNumber = EditCorporationNumber.Trim();
            target.BusinessType = EditBusinessType.Trim();
        }

        target.Address = EditAddress.Trim();
        target.Street = EditStreet.Trim();
        target.City = EditCity.Trim();
        target.Province = EditProvince.Trim();
        target.PostalCode = EditPostalCode.Trim();
        target.Phone = EditPhone.Trim();
        target.Email = EditEmail.Trim();
        target.Website = EditWebsite.Trim();
        target.Category = EditCategory.Trim();
        target.Industry = EditIndustry.Trim();
        // People get no NAICS code, matching the identifiers cleared above.
        target.NaicsCode = target.IsPerson ? "" : EditNaicsCode.Trim();
        // A blank status or CRM status falls back to "Active" and "New", the same values
        // BeginNewBusiness starts with.
        target.Status = string.IsNullOrWhiteSpace(EditStatus) ? "Active" : EditStatus.Trim();
        target.CrmStatus = string.IsNullOrWhiteSpace(EditCrmStatus) ? "New" : EditCrmStatus.Trim();
        target.EstimatedOpportunityValue = EditEstimatedOpportunityValue;
        target.ContactPerson = EditContactPerson.Trim();
        target.MobileNo = EditMobileNo.Trim();
        target.FaxNo = EditFaxNo.Trim();
        target.Other1 = EditOther1.Trim();
        target.Other2 = EditOther2.Trim();
        target.Other3 = EditOther3.Trim();
        target.Country = EditCountry.Trim();
        target.YouTube = EditYouTube.Trim();
        target.Facebook = EditFacebook.Trim();
        target.WhatsApp = EditWhatsApp.Trim();
        target.Instagram = EditInstagram.Trim();
        target.XTwitter = EditXTwitter.Trim();
        target.LinkedIn = EditLinkedIn.Trim();
        target.TikTok = EditTikTok.Trim();
        target.WeChat = EditWeChat.Trim();
        target.Threads = EditThreads.Trim();
    }

    /// <summary>
    /// Lists each field whose trimmed text differs between the saved record and the editor, as
    /// "Field: 'old' → 'new'" entries joined with "; ".
    /// </summary>
    private string BuildChangeSummary(Business original)
    {
        var changes = new List<string>();
        // The saved type is compared with the editor's normalised type. AddChange compares trimmed
        // text exactly, so a difference in case alone would be logged.
        AddChange(changes, "Record Type", original.RecordType, EditRecordType);
        // Only the name fields that match the editor's current type are compared.
        if (EditIsPerson)
        {
            AddChange(changes, "First Name", original.FirstName, EditFirstName);
            AddChange(changes, "Last Name", original.LastName, EditLastName);
        }
        else
        {
            AddChange(changes, "Business Name", original.BusinessName, EditBusinessName);
        }
        AddChange(changes, "Business Number", original.BusinessNumber, EditBusinessNumber);
        AddChange(changes, "Corporation Number", original.CorporationNumber, EditCorporationNumber);
        AddChange(changes, "Address", original.Address, EditAddress);
        AddChange(changes, "City", original.City, EditCity);
        AddChange(changes, "Province", original.Province, EditProvince);
        AddChange(changes, "Postal Code", original.PostalCode, EditPostalCode);
        AddChange(changes, "Phone", original.Phone, EditPhone);
        AddChange(changes, "Email", original.Email, EditEmail);
        AddChange(changes, "Website", original.Website, EditWebsite);
        AddChange(changes, "Category", original.Category, EditCategory);
        AddChange(changes, "Industry", original.Industry, EditIndustry);
        AddChange(changes, "Status", original.Status, EditStatus);
        AddChange(changes, "CRM Status", original.CrmStatus, EditCrmStatus);
        AddChange(changes, "Contact Person", original.ContactPerson, EditContactPerson);
        AddChange(changes, "Mobile No.", original.MobileNo, EditMobileNo);
        AddChange(changes, "Fax No.", original.FaxNo, EditFaxNo);
        // The three custom fields are labelled with CustomFieldLabels.Current at the time of
        // saving.
        AddChange(changes, CustomFieldLabels.Current.Other1, original.Other1, EditOther1);
        AddChange(changes, CustomFieldLabels.Current.Other2, original.Other2, EditOther2);
        AddChange(changes, CustomFieldLabels.Current.Other3, original.Other3, EditOther3);
        AddChange(changes, "Country", original.Country, EditCountry);
        AddChange(changes, "YouTube", original.YouTube, EditYouTube);
        AddChange(changes, "Facebook", original.Facebook, EditFacebook);
        AddChange(changes, "WhatsApp", original.WhatsApp, EditWhatsApp);
        AddChange(changes, "Instagram", original.Instagram, EditInstagram);
        AddChange(changes, "X (Twitter)", original.XTwitter, EditXTwitter);
        AddChange(changes, "LinkedIn", original.LinkedIn, EditLinkedIn);
        AddChange(changes, "TikTok", original.TikTok, EditTikTok);
        AddChange(changes, "WeChat", original.WeChat, EditWeChat);
        AddChange(changes, "Threads", original.Threads, EditThreads);

        // Compared as decimals and formatted as currency, since AddChange only handles strings.
        if (original.EstimatedOpportunityValue != EditEstimatedOpportunityValue)
        {
            changes.Add($"Manual Estimate: {original.EstimatedOpportunityValue:C} → {EditEstimatedOpportunityValue:C}");
        }

        // An empty result makes SaveBusinessAsync log its fixed no-changes note instead.
        return changes.Count == 0 ? "" : string.Join("; ", changes);
    }

    /// <summary>
    /// Nulls count as empty, and comparison is ordinal on trimmed text. For example, "Acme " to
    /// "Acme" is no change, but "acme" to "Acme" is logged. The entry shows the untrimmed values.
    /// </summary>
    private static void AddChange(ICollection<string> changes, string field, string? oldValue, string? newValue)
    {
        oldValue ??= "";
        newValue ??= "";

        if (!string.Equals(oldValue.Trim(), newValue.Trim(), StringComparison.Ordinal))
        {
            changes.Add($"{field}: '{oldValue}' → '{newValue}'");
        }
    }

    /// <summary>
    /// Returns a completed task when nothing is loaded, so the busy indicator is never shown for an
    /// empty profile.
    /// </summary>
    private Task RefreshCrmAsync()
    {
        if (Business is null)
        {
            return Task.CompletedTask;
        }

        return ExecuteBusyAsync("Loading CRM data...", async cancellationToken =>
        {
            // Checked again inside the busy body because Business can change before the body runs.
            if (Business is null)
            {
                return;
            }

            // The loads run one after another in this order, and the status message is set only
            // after all six finish.
            await LoadNotesAsync();
            await LoadFollowUpsAsync();
            await LoadKeyDatesAsync();
            await LoadActivitiesAsync();
            await LoadOpportunitiesAsync();
            await LoadDocumentsAsync();
            StatusMessage = "CRM data refreshed.";
        });
    }

    /// <summary>
    /// Clears and refills from the CRM service each time, so the list always matches the service's
    /// result for this record.
    /// </summary>
    private async Task LoadNotesAsync()
    {
        if (Business is null)
        {
            return;
        }

        Notes.Clear();
        foreach (var note in await _crmService.GetNotesAsync(Business.Id))
        {
            Notes.Add(note);
        }
    }

    private async Task LoadFollowUpsAsync()
    {
        if (Business is null)
        {
            return;
        }

        // Cleared and refilled like notes. The open and overdue counts read FollowUps, so they are
        // re-raised afterwards.
        FollowUps.Clear();
        foreach (var followUp in await _crmService.GetFollowUpsAsync(Business.Id))
        {
            FollowUps.Add(followUp);
        }

        OnPropertyChanged(nameof(OpenFollowUpCount));
        OnPropertyChanged(nameof(OverdueFollowUpCount));
        OnPropertyChanged(nameof(OpenFollowUpCountDisplay));
        OnPropertyChanged(nameof(OverdueFollowUpCountDisplay));
    }

    // Key Dates tab.

    public ObservableCollection<KeyDateRowViewModel> KeyDates { get; } = new();

    /// <summary>1-31, fixed, so the day number can never be outside that range.</summary>
    public IReadOnlyList<int> KeyDateDayOptions { get; } = Enumerable.Range(1, 31).ToList();

    /// <summary>
    /// Empties the list first, so a missing service, no record or an unsaved record (Id 0) all
    /// leave an empty tab with its summary refreshed.
    /// </summary>
    private async Task LoadKeyDatesAsync()
    {
        KeyDates.Clear();

        if (Business is null || _keyDateService is null || Business.Id == 0)
        {
            RaiseKeyDateProperties();
            return;
        }

        // Captured once so every row is built against the same reference date.
        var today = DateTime.Today;
        var keyDates = await _keyDateService.GetForBusinessAsync(Business.Id);

        foreach (var keyDate in keyDates)
        {
            KeyDates.Add(new KeyDateRowViewModel(keyDate, today));
        }

        RaiseKeyDateProperties();
    }

    /// <summary>
    /// Re-raises the count, summary and button text, none of which notify on their own.
    /// </summary>
    private void RaiseKeyDateProperties()
    {
        OnPropertyChanged(nameof(KeyDateCount));
        OnPropertyChanged(nameof(KeyDatesSummary));
        OnPropertyChanged(nameof(SaveKeyDateButtonText));
    }

    /// <summary>
    /// Resets the id before the label, so the label setter treats the form as new and applies
    /// Birthday's recurrence default. The date is cleared before RepeatsYearly is set to true, so
    /// no stale one-time date is seeded into the month and day fields.
    /// </summary>
    private void ClearKeyDateForm()
    {
        _editingKeyDateId = 0;
        KeyDateLabel = "Birthday";
        KeyDateDate = null;
        KeyDateMonthIndex = -1;
        KeyDateDayIndex = -1;
        KeyDateYear = "";
        KeyDateDescription = "";
        KeyDateRepeatsYearly = true;
        KeyDateRemindDaysBefore = "14";
        RaiseKeyDateProperties();
    }

    private void EditKeyDate(KeyDateRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        // The id is set before the label and the label goes straight to its field, so loading a
        // row never applies a suggestion's recurrence default over the saved flag.
        _editingKeyDateId = row.KeyDate.Id;
        _keyDateLabel = row.KeyDate.Label;
        OnPropertyChanged(nameof(KeyDateLabel));

        // Only a date that has a real year is loaded back in as a calendar date.
        // A repeating one saved with no year is turned back into month/day
        // selections instead.
        var parts = row.KeyDate.Date;
        // A row stored without a real year is loaded as repeating, even if its own flag is false.
        var repeats = row.KeyDate.RepeatsYearly || !KeyDateLabels.HasYear(parts);
        // Only a date with a real year is offered as a calendar date. Month and day are filled
        // either way.
        KeyDateDate = KeyDateLabels.HasYear(parts) ? parts : null;
        KeyDateMonthIndex = parts.Month - 1;
        KeyDateDayIndex = parts.Day - 1;
        KeyDateDescription = row.KeyDate.Notes;
        OnPropertyChanged(nameof(KeyDateDescriptionHint));
        KeyDateYear = KeyDateLabels.HasYear(parts) ? parts.Year.ToString() : "";
        // Assigned after date, month, day and year are in place, so the setter's seeding
        // conditions are false and none of the loaded values are overwritten.
        KeyDateRepeatsYearly = repeats;
        // Raised here because the setter returns early, without raising these, when the flag
        // already held this value.
        OnPropertyChanged(nameof(KeyDateYearlyPartsVisibility));
        OnPropertyChanged(nameof(KeyDateOneTimeDateVisibility));
        KeyDateRemindDaysBefore = row.KeyDate.RemindDaysBefore.ToString();

        // The id has changed, so the button text switches to "Save Key Date".
        RaiseKeyDateProperties();
        StatusMessage = $"Editing key date: {row.Label}. Change it and choose Save Key Date.";
    }

    /// <summary>
    /// Checks run in order: record and service, saved Id, permission, label, Other description,
    /// month and day, date, then reminder days. The first failure shows a warning and stops.
    /// </summary>
    private Task SaveKeyDateAsync() => ExecuteBusyAsync("Saving key date...", async _ =>
    {
        if (Business is null || _keyDateService is null)
        {
            return;
        }

        // Id 0 means the record has not been saved, and key dates must refer to a stored record.
        if (Business.Id == 0)
        {
            await _dialogs.ShowWarningAsync("Key Dates", "Save the record first, then add its key dates.");
            return;
        }

        if (!_currentUserService.CanModify(Business.CreatedBy))
        {
            await _dialogs.ShowWarningAsync("Access Restricted", "Only the record's creator or an Administrator can change its key dates.");
            return;
        }

        // The trimmed label is what gets saved. Blank or whitespace-only labels are refused.
        var label = (KeyDateLabel ?? "").Trim();
        if (label.Length == 0)
        {
            await _dialogs.ShowWarningAsync("Key Dates", "Enter a label, for example Birthday or Policy renewal.");
            return;
        }

        var description = (KeyDateDescription ?? "").Trim();
        // An "Other" label needs a description, matching KeyDateDescriptionHint.
        if (KeyDateLabels.IsOther(label) && description.Length == 0)
        {
            await _dialogs.ShowWarningAsync("Key Dates", "Enter a description for an Other key date, for example Graduation or Lease end.");
            return;
        }

        // A repeating date needs both month and day. The warning names whichever part is missing,
        // for example "month" when only the day was picked.
        if (KeyDateRepeatsYearly && (KeyDateMonthNumber == 0 || KeyDateDayNumber == 0))
        {
            var missing = KeyDateMonthNumber == 0 && KeyDateDayNumber == 0
                ? "month and day"
                : KeyDateMonthNumber == 0 ? "month" : "day";
            await _dialogs.ShowWarningAsync("Key Dates", $"Choose the {missing}. The year is optional.");
            return;
        }

        DateTime date;
        if (KeyDateRepeatsYearly)
        {
            // The optional year text goes to KeyDateLabels.BuildYearlyDate, and its error message
            // is shown when it returns null.
            var built = KeyDateLabels.BuildYearlyDate(KeyDateMonthNumber, KeyDateDayNumber, KeyDateYear, out var buildError);
            if (built is null)
            {
                await _dialogs.ShowWarningAsync("Key Dates", buildError ?? "That isn't a valid date.");
                return;
            }
            date = built.Value;
        }
        else
        {
            // A one-time date must have KeyDateDate set. Month and day selections are not used in
            // this branch.
            if (KeyDateDate is not { } chosen)
            {
                await _dialogs.ShowWarningAsync("Key Dates", "Choose the date.");
                return;
            }
            date = chosen;
        }

        // For example, "14" and "0" pass, while "-1", "400" and "two" are refused.
        if (!int.TryParse((KeyDateRemindDaysBefore ?? "").Trim(), out var remindDaysBefore) || remindDaysBefore is < 0 or > 365)
        {
            await _dialogs.ShowWarningAsync("Key Dates", "Remind days before must be a whole number from 0 (no reminder) to 365.");
            return;
        }

        // Id 0 for a new entry, or the id loaded by EditKeyDate. The time part is stripped from
        // the date.
        var keyDate = new BusinessKeyDate
        {
            Id = _editingKeyDateId,
            BusinessId = Business.Id,
            Label = label,
            Date = date.Date,
            RepeatsYearly = KeyDateRepeatsYearly,
            RemindDaysBefore = remindDaysBefore,
            Notes = description,
        };

        // The reminder check runs right after the save with today's date, and its count chooses
        // the status text.
        await _keyDateService.SaveAsync(keyDate, _currentUserService.Username);
        // Create reminders straight away, so one already due the moment it's
        // saved shows up without a delay.
        var remindersCreated = await _keyDateService.CreateDueRemindersAsync(DateTime.Today);
        // The form is cleared before the reloads, so the saved entry appears in the list while the
        // form is ready for a new one.
        ClearKeyDateForm();
        await LoadKeyDatesAsync();
        // Follow-ups are reloaded because a reminder that is already due is added as a follow-up.
        await LoadFollowUpsAsync(); // the reminder, if due now, is a follow-up
        await LoadActivitiesAsync();
        StatusMessage = remindersCreated > 0
            ? "Key date saved. Its reminder is already due, so a follow-up was added."
            : "Key date saved.";
    });

    /// <summary>
    /// Nothing is confirmed before removal. Only the permission check can stop it.
    /// </summary>
    private Task DeleteKeyDateAsync(KeyDateRowViewModel? row)
    {
        if (row is null || _keyDateService is null || Business is null)
        {
            return Task.CompletedTask;
        }

        return ExecuteBusyAsync("Removing key date...", async _ =>
        {
            // Checks the record's creator, the same rule SaveKeyDateAsync uses.
            if (!_currentUserService.CanModify(Business.CreatedBy))
            {
                await _dialogs.ShowWarningAsync("Access Restricted", "Only the record's creator or an Administrator can change its key dates.");
                return;
            }

            await _keyDateService.DeleteAsync(row.KeyDate, _currentUserService.Username);

            // If the removed key date was open in the form, the form is cleared so a later save
            // does not reuse its id.
            if (_editingKeyDateId == row.KeyDate.Id)
            {
                ClearKeyDateForm();
            }

            await LoadKeyDatesAsync();
            await LoadActivitiesAsync();
            StatusMessage = $"Key date removed: {row.Label}.";
        });
    }

    /// <summary>
    /// Refills the full document list and then reapplies the current category and search filters.
    /// </summary>
    private async Task LoadDocumentsAsync()
    {
        if (Business is null)
        {
            return;
        }

        Documents.Clear();

        var documents = await _documentService.GetDocumentsAsync(Business.Id);

        foreach (var doc in documents)
        {
            Documents.Add(doc);
        }

        ApplyDocumentFilter();
    }

    /// <summary>
    /// Rebuilds FilteredDocuments from Documents. The category must match exactly, and the search
    /// term matches file name or description ignoring case.
    /// </summary>
    private void ApplyDocumentFilter()
    {
        FilteredDocuments.Clear();

        IEnumerable<BusinessDocument> filtered = Documents;

        // Plain string equality, so the category must match exactly, including case.
        if (DocumentCategoryFilter != AllDocumentsCategory)
        {
            filtered = filtered.Where(x => x.Category == DocumentCategoryFilter);
        }

        if (!string.IsNullOrWhiteSpace(DocumentSearchText))
        {
            var term = DocumentSearchText.Trim();

            // For example, the term "lease" matches a file "Lease_2.pdf" or a description
            // containing "Lease". A null or empty description is skipped.
            filtered = filtered.Where(x =>
                x.FileName.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrEmpty(x.Description) && x.Description.Contains(term, StringComparison.OrdinalIgnoreCase)));
        }

        foreach (var doc in filtered)
        {
            FilteredDocuments.Add(doc);
        }
    }

    /// <summary>
    /// Runs without the busy wrapper and does no permission check. A service failure is shown as an
    /// error dialog instead of being thrown.
    /// </summary>
    private async Task UploadDocumentAsync()
    {
        if (Business is null)
        {
            return;
        }

        // Any file type is accepted. The service receives the full path chosen.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Upload Document",
            Filter = "All files (*.*)|*.*"
        };

        // ShowDialog returns a nullable bool, so both false and null count as cancelled.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            await _documentService.UploadDocumentAsync(
                Business.Id,
                dialog.FileName,
                SelectedUploadCategory,
                _currentUserService.Username,
                string.IsNullOrWhiteSpace(UploadDescription) ? null : UploadDescription.Trim());

            // The next file starts with a blank description.
            UploadDescription = "";

            // The list reloads only after a successful upload, and the status names just the file,
            // not its folder.
            await LoadDocumentsAsync();
            StatusMessage = $"Uploaded \"{System.IO.Path.GetFileName(dialog.FileName)}\".";
        }
        catch (Exception ex)
        {
            await _dialogs.ShowErrorAsync("Upload Failed", "The document could not be uploaded.", ex);
        }
    }

    /// <summary>
    /// The uploader is checked, not the record's creator. Confirmation comes after the permission
    /// check.
    /// </summary>
    private async Task DeleteDocumentAsync(BusinessDocument? document)
    {
        if (document is null)
        {
            return;
        }

        if (!_currentUserService.CanModify(document.UploadedBy))
        {
            await _dialogs.ShowWarningAsync("Access Restricted", "Only the document's uploader or an Administrator can delete this document.");
            return;
        }

        var confirmed = await _dialogs.ConfirmAsync("Delete Document", $"Delete \"{document.FileName}\"? This cannot be undone.");
        if (!confirmed)
        {
            return;
        }

        try
        {
            // On failure, the list is left as it was and the error dialog names the file.
            await _documentService.DeleteDocumentAsync(document.Id);
            await LoadDocumentsAsync();
            StatusMessage = $"\"{document.FileName}\" was deleted.";
        }
        catch (Exception ex)
        {
            await _dialogs.ShowErrorAsync("Delete Failed", $"\"{document.FileName}\" could not be deleted.", ex);
        }
    }

    /// <summary>
    /// A null document and a missing file both report the same not-found message.
    /// </summary>
    private void OpenDocument(BusinessDocument? document)
    {
        if (document is null || !File.Exists(document.StoragePath))
        {
            StatusMessage = "That file could not be found on disk.";
            return;
        }

        try
        {
            // UseShellExecute lets the operating system open the file with its associated program
            // instead of trying to run it as an executable. Launch errors go to StatusMessage.
            Process.Start(new ProcessStartInfo(document.StoragePath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not open the file: {ex.Message}";
        }
    }

    /// <summary>
    /// Public entry point for the host to reload the timeline after changes made outside this view
    /// model.
    /// </summary>
    public Task RefreshActivitiesAsync() => LoadActivitiesAsync();

    private async Task LoadActivitiesAsync()
    {
        if (Business is null)
        {
            return;
        }

        Activities.Clear();
        var activities = await _crmService.GetActivitiesAsync(Business.Id);
        foreach (var item in activities)
        {
            Activities.Add(item);
        }

        // The synthetic origin entry is added after the service's entries, so it sits last in the
        // unfiltered list.
        Activities.Add(BuildProfileOriginActivity(Business));

        ApplyActivityFilter();
    }

    /// <summary>A synthetic, read-only entry (Id = -1, never persisted) for when
    /// this business's profile itself was created or imported.</summary>
    private static BusinessActivity BuildProfileOriginActivity(Business business)
    {
        // Anything except a blank source or "Manual Entry" (ignoring case) counts as an import.
        // For example, a blank source gives "Profile Created", while "Directory.csv" gives
        // "Profile Imported".
        var isImport = !string.IsNullOrWhiteSpace(business.Source) &&
                       !string.Equals(business.Source, "Manual Entry", StringComparison.OrdinalIgnoreCase);

        return new BusinessActivity
        {
            Id = -1,
            BusinessId = business.Id,
            Type = isImport ? "Import" : "Profile",
            Subject = isImport ? "Profile Imported" : "Profile Created",
            Description = isImport
                ? $"Business record was imported from \"{business.Source}\"."
                : "Business profile was created.",
            CreatedBy = business.CreatedBy,
            ActivityAt = business.CreatedAt,
            CreatedAt = business.CreatedAt,
            UpdatedAt = business.CreatedAt
        };
    }

    /// <summary>
    /// "All" keeps every activity. Other choices compare with Type ignoring case, so the origin
    /// entry appears under "Profile" or "Import".
    /// </summary>
    private void ApplyActivityFilter()
    {
        FilteredActivities.Clear();

        IEnumerable<BusinessActivity> filtered = Activities;
        if (SelectedActivityFilter != "All")
        {
            filtered = filtered.Where(x => string.Equals(x.Type, SelectedActivityFilter, StringComparison.OrdinalIgnoreCase));
        }

        foreach (var item in filtered)
        {
            FilteredActivities.Add(item);
        }
    }

    /// <summary>
    /// A missing record and an empty note show the same prompt. No permission check applies to
    /// adding notes.
    /// </summary>
    private async Task SaveNoteAsync()
    {
        if (Business is null || string.IsNullOrWhiteSpace(NoteText))
        {
            StatusMessage = "Enter a note before saving.";
            return;
        }

        await _crmService.AddNoteAsync(Business.Id, NoteText, _currentUserService.Username);
        // Cleared only after the service call returns, so a failure leaves the typed text in
        // place.
        NoteText = "";
        await LoadNotesAsync();
        await LoadActivitiesAsync();
        StatusMessage = "Note saved.";
    }
    /// <summary>
    /// The note is removed from the local list instead of reloading notes. Only the activity list
    /// is reloaded.
    /// </summary>
    private async Task DeleteNoteAsync(BusinessNote? note)
    {
        if (note is null)
        {
            return;
        }

        if (!_currentUserService.CanModify(note.CreatedBy))
        {
            await _dialogs.ShowWarningAsync("Access Restricted", "Only the note's creator or an Administrator can delete this note.");
            return;
        }

        await _crmService.DeleteNoteAsync(note.Id, _currentUserService.Username);
        Notes.Remove(note);
        await LoadActivitiesAsync();
        StatusMessage = "Note deleted.";
    }

    /// <summary>
    /// The current username is passed twice, once for assignment and once for the creator. The
    /// assigned user is what later permission checks read.
    /// </summary>
    private async Task AddFollowUpAsync()
    {
        if (Business is null || string.IsNullOrWhiteSpace(FollowUpSubject))
        {
            StatusMessage = "Enter a follow-up subject.";
            return;
        }

        await _crmService.AddFollowUpAsync(Business.Id, FollowUpType, FollowUpSubject, FollowUpDescription, FollowUpDueDate, _currentUserService.Username, _currentUserService.Username);
        FollowUpSubject = "";
        FollowUpDescription = "";
        // After a successful add, the form is reset to a blank subject and description and a due
        // date of tomorrow.
        FollowUpDueDate = DateTime.Today.AddDays(1);
        await LoadFollowUpsAsync();
        await LoadActivitiesAsync();
        StatusMessage = "Follow-up created.";
    }

    /// <summary>
    /// Permission comes from the follow-up's AssignedTo value. The service receives the follow-up's
    /// own BusinessId and Id.
    /// </summary>
    public async Task SaveFollowUpEditAsync(BusinessFollowUp followUp)
    {
        if (!_currentUserService.CanModify(followUp.AssignedTo))
        {
            await _dialogs.ShowWarningAsync("Access Restricted", "Only the follow-up's creator or an Administrator can edit this follow-up.");
            return;
        }

        await _crmService.UpdateFollowUpAsync(followUp.BusinessId, followUp.Id, followUp.Type, followUp.Subject, followUp.Description, followUp.DueAt, _currentUserService.Username, _currentUserService.Username);
        await LoadFollowUpsAsync();
        await LoadActivitiesAsync();
        StatusMessage = "Follow-up updated.";
    }

    /// <summary>Persists an edited note.</summary>
    public async Task SaveNoteEditAsync(BusinessNote note)
    {
        // Checked against the note's creator before the text is sent to the service.
        if (!_currentUserService.CanModify(note.CreatedBy))
        {
            await _dialogs.ShowWarningAsync("Access Restricted", "Only the note's creator or an Administrator can edit this note.");
            return;
        }

        await _crmService.UpdateNoteAsync(note.Id, note.Text, _currentUserService.Username);
        await LoadNotesAsync();
        await LoadActivitiesAsync();
        StatusMessage = "Note updated.";
    }

    /// <summary>
    /// Uses SelectedFollowUp when no row is passed, checks AssignedTo, then marks it complete and
    /// logs an activity.
    /// </summary>
    private async Task CompleteFollowUpAsync(BusinessFollowUp? item)
    {
        item ??= SelectedFollowUp;
        if (item is null)
        {
            return;
        }
        if (!_currentUserService.CanModify(item.AssignedTo))
        {
            await _dialogs.ShowWarningAsync("Access Restricted", "Only the follow-up's creator or an Administrator can change its status.");
            return;
        }
        await _crmService.CompleteFollowUpAsync(item.Id);
        // The activity type comes from ActivityTypes.FromFollowUpType, so the entry falls under a
        // timeline filter matching the follow-up's type.
        await _crmService.RecordActivityAsync(item.BusinessId, ActivityTypes.FromFollowUpType(item.Type), "Follow-up completed", $"{item.Type}: {item.Subject}", _currentUserService.Username);
        await LoadFollowUpsAsync();
        await LoadActivitiesAsync();
        StatusMessage = "Follow-up completed.";
    }

    private async Task ReopenFollowUpAsync(BusinessFollowUp? item)
    {
        item ??= SelectedFollowUp;
        if (item is null)
        {
            return;
        }
        if (!_currentUserService.CanModify(item.AssignedTo))
        {
            await _dialogs.ShowWarningAsync("Access Restricted", "Only the follow-up's creator or an Administrator can change its status.");
            return;
        }

        // Mirrors completion: the status change, then a matching activity, then reloads.
        await _crmService.ReopenFollowUpAsync(item.Id);
        await _crmService.RecordActivityAsync(item.BusinessId, ActivityTypes.FromFollowUpType(item.Type), "Follow-up reopened", $"{item.Type}: {item.Subject}", _currentUserService.Username);
        await LoadFollowUpsAsync();
        await LoadActivitiesAsync();
        StatusMessage = "Follow-up reopened.";
    }

    private async Task DeleteFollowUpAsync(BusinessFollowUp? item)
    {
        item ??= SelectedFollowUp;
        if (item is null)
        {
            return;
        }

        if (!_currentUserService.CanModify(item.AssignedTo))
        {
            await _dialogs.ShowWarningAsync("Access Restricted", "Only the follow-up's creator or an Administrator can delete it.");
            return;
        }

        // Confirmation comes after the permission check, so an unauthorised user is never asked.
        var confirmed = await _dialogs.ConfirmAsync("Delete follow-up", $"Delete the follow-up \"{item.Subject}\"? This cannot be undone.");
        if (!confirmed)
        {
            return;
        }

        await _crmService.DeleteFollowUpAsync(item.Id);
        await _crmService.RecordActivityAsync(item.BusinessId, ActivityTypes.FromFollowUpType(item.Type), "Follow-up deleted", $"{item.Type}: {item.Subject}", _currentUserService.Username);
        await LoadFollowUpsAsync();
        await LoadActivitiesAsync();
        StatusMessage = "Follow-up deleted.";
    }

    /// <summary>
    /// An Id of zero or less means the record has not been saved, and the editor is not opened.
    /// </summary>
    private void RequestOpportunityEditor(Opportunity? opportunity)
    {
        if (Business is null || Business.Id <= 0)
        {
            StatusMessage = "Save the business before adding an opportunity.";
            return;
        }

        OpportunityEditorRequested?.Invoke(opportunity);
    }

    /// <summary>
    /// Called by the host with the editor's result. For an existing opportunity, permission is
    /// judged on the owner stored before editing.
    /// </summary>
    public async Task SaveOpportunityAsync(Opportunity opportunity, string? stageNotes)
    {
        if (Business is null)
        {
            return;
        }

        // The editor has already set a rep's own name as owner: check the owner the deal had before editing.
        var storedOwner = (await _opportunityService.GetByBusinessAsync(Business.Id)).FirstOrDefault(x => x.Id == opportunity.Id)?.AssignedUser;
        // A new opportunity (Id 0) skips the check. Otherwise the stored owner is used, or the
        // incoming owner when the stored one is not found.
        if (opportunity.Id != 0 && !await _currentUserService.CanModifyAssignmentAsync(storedOwner ?? opportunity.AssignedUser))
        {
            await _dialogs.ShowWarningAsync("Access Restricted", "Only the opportunity's assigned owner or an Administrator can edit this opportunity.");
            return;
        }

        // Ties the opportunity to the loaded record whatever BusinessId the editor left on it.
        opportunity.BusinessId = Business.Id;
        await _opportunityService.SaveAsync(opportunity, _currentUserService.Username, stageNotes);
        await LoadOpportunitiesAsync();
        // The filter is reset to "All" so the new timeline entry is visible. Its setter refilters,
        // then activities reload.
        SelectedActivityFilter = "All";
        await LoadActivitiesAsync();
        StatusMessage = "Opportunity saved and Timeline updated.";
    }

    /// <summary>
    /// The list is emptied first, so an unsaved record ends with no opportunities and a zeroed
    /// summary.
    /// </summary>
    private async Task LoadOpportunitiesAsync()
    {
        Opportunities.Clear();
        if (Business is null || Business.Id <= 0)
        {
            UpdateOpportunitySummary();
            return;
        }

        foreach (var opportunity in await _opportunityService.GetByBusinessAsync(Business.Id))
        {
            Opportunities.Add(opportunity);
        }

        UpdateOpportunitySummary();
    }

    /// <summary>
    /// Recomputes the summary, copies its pipeline value into the Business, and rescores the lead,
    /// so the score reflects the current opportunities.
    /// </summary>
    private void UpdateOpportunitySummary()
    {
        _opportunitySummary = _opportunityService.CalculateSummary(Opportunities);

        if (Business is not null)
        {
            Business.PipelineValue = _opportunitySummary.PipelineValue;
            LeadScore = _leadScoringService.Calculate(Business);
        }

        OnPropertyChanged(nameof(OpenOpportunityCountDisplay));
        OnPropertyChanged(nameof(PipelineValueDisplay));
        OnPropertyChanged(nameof(OpportunityDisplay));
        OnPropertyChanged(nameof(WeightedPipelineDisplay));
        OnPropertyChanged(nameof(NextExpectedCloseDisplay));
    }

    /// <summary>
    /// Checks the assigned owner, asks to confirm, deletes, then reloads opportunities. The
    /// activity list is not reloaded here.
    /// </summary>
    private async Task DeleteOpportunityAsync(Opportunity? opportunity)
    {
        if (opportunity is null)
        {
            return;
        }
        if (!await _currentUserService.CanModifyAssignmentAsync(opportunity.AssignedUser))
        {
            await _dialogs.ShowWarningAsync("Access Restricted", "Only the opportunity's assigned owner or an Administrator can delete this opportunity.");
            return;
        }

        var confirmed = await _dialogs.ConfirmAsync("Delete opportunity", $"Delete '{opportunity.Name}'? This cannot be undone.");
        if (!confirmed)
        {
            return;
        }

        await _opportunityService.DeleteAsync(opportunity.Id);
        await LoadOpportunitiesAsync();
        StatusMessage = "Opportunity deleted.";
    }

    private async Task MarkOpportunityAsync(Opportunity? opportunity, bool won)
    {
        if (opportunity is null)
        {
            return;
        }
        if (!await _currentUserService.CanModifyAssignmentAsync(opportunity.AssignedUser))
        {
            await _dialogs.ShowWarningAsync("Access Restricted", "Only the opportunity's assigned owner or an Administrator can update this opportunity.");
            return;
        }

        // Stage and Status are both set to "Won" or "Lost", and the stage note passed to SaveAsync
        // records which.
        opportunity.Stage = won ? "Won" : "Lost";
        opportunity.Status = won ? "Won" : "Lost";
        await _opportunityService.SaveAsync(opportunity, _currentUserService.Username, won ? "Marked won" : "Marked lost");
        await LoadOpportunitiesAsync();
        SelectedActivityFilter = "All";
        await LoadActivitiesAsync();
        StatusMessage = won ? "Opportunity marked won and Timeline updated." : "Opportunity marked lost and Timeline updated.";
    }

    /// <summary>
    /// Raises every display property that reads Business. Callers that mutate the record in place
    /// use this instead of the setter.
    /// </summary>
    private void RaiseBusinessProperties()
    {
        OnPropertyChanged(nameof(Business));
        OnPropertyChanged(nameof(BusinessName));
        OnPropertyChanged(nameof(AddressDisplay));
        OnPropertyChanged(nameof(ContactDisplay));
        OnPropertyChanged(nameof(CategoryDisplay));
        OnPropertyChanged(nameof(StatusDisplay));
        OnPropertyChanged(nameof(HasStatusBadges));
        OnPropertyChanged(nameof(StatusBadgeText));
        OnPropertyChanged(nameof(CrmStatusBadgeText));
        OnPropertyChanged(nameof(ManualEstimateDisplay));
        OnPropertyChanged(nameof(OpportunityDisplay));
        OnPropertyChanged(nameof(SourceDisplay));
        OnPropertyChanged(nameof(IsPersonRecord));
        OnPropertyChanged(nameof(BusinessOnlyVisibility));
        OnPropertyChanged(nameof(RecordTypeDisplay));
    }

    /// <summary>
    /// The lead display properties all read LeadScore, so they are raised together.
    /// </summary>
    private void RaiseLeadProperties()
    {
        OnPropertyChanged(nameof(LeadScoreDisplay));
        OnPropertyChanged(nameof(CompletenessDisplay));
        OnPropertyChanged(nameof(LeadRatingDisplay));
        OnPropertyChanged(nameof(LeadSummary));
        OnPropertyChanged(nameof(MissingDataDisplay));
    }

    private void GoBack()
    {
        BackRequested?.Invoke();
    }

    /// <summary>
    /// Checks the creator first, then asks for confirmation, whose text lists what is removed with
    /// the record.
    /// </summary>
    private async Task DeleteBusinessAsync()
    {
        if (Business is null)
        {
            return;
        }
        if (!_currentUserService.CanModify(Business.CreatedBy))
        {
            await _dialogs.ShowWarningAsync("Access Restricted", "Only the business's creator or an Administrator can delete this record.");
            return;
        }

        var confirmed = await _dialogs.ConfirmAsync("Delete Business", $"Delete \"{Business.BusinessName}\" permanently? This also removes its notes, opportunities, follow-ups, and activity history. This cannot be undone.");
        if (!confirmed)
        {
            return;
        }

        // The name is captured before the delete so the status and error text can still show it.
        var businessName = Business.BusinessName;

        try
        {
            var deletedBusinessId = Business.Id;
            await _businessService.DeleteAsync(deletedBusinessId);

            StatusMessage = $"\"{businessName}\" was deleted.";
            // BusinessDeleted is raised before BackRequested, so the host can drop the record from
            // its lists before leaving the screen.
            BusinessDeleted?.Invoke(deletedBusinessId);
            BackRequested?.Invoke();
        }
        catch (Exception ex)
        {
            // On failure, the screen stays on the record and no events are raised.
            await _dialogs.ShowErrorAsync("Delete Failed", $"\"{businessName}\" could not be deleted.", ex);
        }
    }
}
