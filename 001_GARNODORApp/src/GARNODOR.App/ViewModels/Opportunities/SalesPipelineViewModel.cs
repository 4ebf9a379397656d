/*
 * Drives a sales pipeline board that loads every opportunity together with the business names and
 * wraps each one in a read-only card. The unfiltered cards are kept in allCards. ApplyFilters
 * narrows them by search text, owner and type, then hands each stage column its matching cards,
 * sorted. Moving a card to another stage works on a clone of its opportunity: the status,
 * probability and won/lost fields are set from the target stage, the clone is saved with an audit
 * note, and the whole board is reloaded. Summary metrics always come from the unfiltered list, and
 * a change to the visible stages rebuilds the columns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using GARNODOR.App.Commands;
using GARNODOR.App.Services;
using GARNODOR.Core.Crm;
using GARNODOR.Core.Entities;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.Identity;
using GARNODOR.Services.Opportunities;

namespace GARNODOR.App.ViewModels.Opportunities;

/// <summary>
/// Pairs an opportunity with its resolved business name and exposes the opportunity's fields for
/// binding. The only derived values are WeightedValue and AssignedUser.
/// </summary>
public sealed class PipelineOpportunityCardViewModel
{
    public PipelineOpportunityCardViewModel(Opportunity opportunity, string businessName)
    {
        Opportunity = opportunity;
        BusinessName = businessName;
    }

    public Opportunity Opportunity { get; }

    public string BusinessName { get; }
    public string Name => Opportunity.Name;
    public string Type => Opportunity.Type;
    public string Stage => Opportunity.Stage;
    public string Status => Opportunity.Status;
    public decimal EstimatedValue => Opportunity.EstimatedValue;
    public int Probability => Opportunity.Probability;
    /// <summary>
    /// Decimal arithmetic keeps fractions. An estimate of 50,000 at 40% gives 20,000, and 999 at
    /// 33% gives 329.67.
    /// </summary>
    public decimal WeightedValue => EstimatedValue * Probability / 100m;
    public DateTime? ExpectedCloseDate => Opportunity.ExpectedCloseDate;
    /// <summary>
    /// A blank or whitespace owner is shown as "Unassigned". Search matches against this display
    /// text, and RebuildFilterOptions leaves it out of the owner list.
    /// </summary>
    public string AssignedUser => string.IsNullOrWhiteSpace(Opportunity.AssignedUser)
        ? "Unassigned"
        : Opportunity.AssignedUser;
}

/// <summary>
/// One board column for a single stage key. It holds the cards currently shown in that stage and
/// their totals.
/// </summary>
public sealed class PipelineStageColumnViewModel : ViewModelBase
{
    private PipelineOpportunityCardViewModel? selectedCard;

    public ObservableCollection<PipelineOpportunityCardViewModel> Cards { get; } = new();

    public PipelineStageColumnViewModel(string stage)
    {
        Stage = stage;
        // Any property change on the shared label source re-raises Label, so a renamed stage shows
        // its new caption without the column being rebuilt.
        OpportunityStageLabels.Current.PropertyChanged += OnStageLabelsChanged;
    }

    public string Stage { get; }
    public string Label => OpportunityStageLabels.Current.Label(Stage);

    private void OnStageLabelsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => OnPropertyChanged(nameof(Label));

    public PipelineOpportunityCardViewModel? SelectedCard
    {
        get => selectedCard;
        set => SetProperty(ref selectedCard, value);
    }

    /// <summary>
    /// These totals are computed from Cards each time they are read and are not raised on their own
    /// when Cards changes, so Replace raises them.
    /// </summary>
    public int Count => Cards.Count;
    public decimal TotalValue => Cards.Sum(x => x.EstimatedValue);
    public decimal WeightedValue => Cards.Sum(x => x.WeightedValue);

    public void Replace(IEnumerable<PipelineOpportunityCardViewModel> cards)
    {
        // The id is captured before clearing, because a reload creates new card instances and
        // matching by reference would always fail.
        int? selectedId = SelectedCard?.Opportunity.Id;
        Cards.Clear();
        foreach (PipelineOpportunityCardViewModel card in cards)
        {
            Cards.Add(card);
        }

        // The card with the same opportunity id is reselected. If that opportunity has left this
        // column or been filtered out, the selection becomes null.
        SelectedCard = selectedId.HasValue
            ? Cards.FirstOrDefault(x => x.Opportunity.Id == selectedId.Value)
            : null;
        OnPropertyChanged(nameof(Count));
        OnPropertyChanged(nameof(TotalValue));
        OnPropertyChanged(nameof(WeightedValue));
    }
}

public sealed class SalesPipelineViewModel : ViewModelBase
{
    private readonly IOpportunityService opportunityService;
    private readonly IBusinessService businessService;
    private readonly IApplicationDialogService dialogService;
    private readonly ICurrentUserService currentUserService;
    private bool isBusy;
    /// <summary>
    /// The full result of the last successful load. It is the source for filtering, the owner and
    /// type option lists, and all summary metrics.
    /// </summary>
    private readonly List<PipelineOpportunityCardViewModel> allCards = new();
    private string searchText = "";
    /// <summary>
    /// "All owners" and "All types" mean no filter. They are also the fixed first entries of Owners
    /// and Types.
    /// </summary>
    private string selectedOwner = "All owners";
    private string selectedType = "All types";
    private string statusText = "Ready";

    public ObservableCollection<PipelineStageColumnViewModel> Columns { get; } = new();
    public ObservableCollection<string> Owners { get; } = new() { "All owners" };
    public ObservableCollection<string> Types { get; } = new() { "All types" };

    public SalesPipelineViewModel(
        IOpportunityService opportunityService,
        IBusinessService businessService,
        IApplicationDialogService dialogService,
        ICurrentUserService currentUserService)
    {
        this.opportunityService = opportunityService;
        this.businessService = businessService;
        this.dialogService = dialogService;
        this.currentUserService = currentUserService;

        BuildColumns();
        // Only a change to VisibleStages rebuilds the columns and redistributes the cards. Label
        // renames are handled inside each column.
        OpportunityStageLabels.Current.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(OpportunityStageLabels.VisibleStages))
            {
                BuildColumns();
                ApplyFilters();
            }
        };

        RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());
        ClearFiltersCommand = new RelayCommand(_ => ClearFilters());
        // A parameter that is not a card is passed as null, which EditOpportunityAsync ignores.
        EditOpportunityCommand = new AsyncRelayCommand(parameter => EditOpportunityAsync(parameter as PipelineOpportunityCardViewModel));
    }

    /// <summary>
    /// Keeps the existing columns, and their selections, when the stage keys are unchanged.
    /// Otherwise it recreates them all empty, so ApplyFilters must run afterwards to fill them.
    /// </summary>
    private void BuildColumns()
    {
        List<string> visibleStages = OpportunityStageLabels.Current.VisibleStages.ToList();
        // SequenceEqual is order-sensitive and uses ordinal, case-sensitive string comparison, so
        // reordering the stages also triggers a rebuild.
        if (Columns.Select(c => c.Stage).SequenceEqual(visibleStages))
        {
            return;
        }

        Columns.Clear();
        foreach (string stage in visibleStages)
        {
            Columns.Add(new PipelineStageColumnViewModel(stage));
        }
    }

    public ICommand RefreshCommand { get; }
    public ICommand ClearFiltersCommand { get; }
    public ICommand EditOpportunityCommand { get; }

    public event Action<Business>? OpenBusinessRequested;
    /// <summary>
    /// Fetches the business by id and raises OpenBusinessRequested only when it exists. An unknown
    /// id does nothing.
    /// </summary>
    public async Task RequestOpenBusinessAsync(int businessId)
    {
        Business? business = await businessService.GetByIdAsync(businessId);
        if (business is not null)
        {
            OpenBusinessRequested?.Invoke(business);
        }
    }

    /// <summary>
    /// Set by the hosting view. It receives a copy of the opportunity and returns true when the
    /// edit was saved.
    /// </summary>
    public Func<Opportunity, Task<bool>>? EditOpportunityHandler { get; set; }

    public string SearchText
    {
        get => searchText;
        set
        {
            // Filters are reapplied only when SetProperty reports a change, so assigning the same
            // text again does not re-filter.
            if (SetProperty(ref searchText, value))
            {
                ApplyFilters();
            }
        }
    }

    public string SelectedOwner
    {
        get => selectedOwner;
        set
        {
            if (SetProperty(ref selectedOwner, value))
            {
                ApplyFilters();
            }
        }
    }

    public string SelectedType
    {
        get => selectedType;
        set
        {
            if (SetProperty(ref selectedType, value))
            {
                ApplyFilters();
            }
        }
    }

    public bool IsBusy
    {
        get => isBusy;
        private set => SetProperty(ref isBusy, value);
    }

    public string StatusText
    {
        get => statusText;
        private set => SetProperty(ref statusText, value);
    }

    /// <summary>
    /// All five metrics read allCards, so they ignore the current filters. Status is matched
    /// case-insensitively, and a card whose status is not Open, Won or Lost counts in none of them.
    /// </summary>
    public int OpenOpportunityCount => allCards.Count(x =>
        string.Equals(x.Status, "Open", StringComparison.OrdinalIgnoreCase));

    public decimal PipelineValue => allCards
        .Where(x => string.Equals(x.Status, "Open", StringComparison.OrdinalIgnoreCase))
        .Sum(x => x.EstimatedValue);

    public decimal WeightedPipeline => allCards
        .Where(x => string.Equals(x.Status, "Open", StringComparison.OrdinalIgnoreCase))
        .Sum(x => x.WeightedValue);

    public decimal WonValue => allCards
        .Where(x => string.Equals(x.Status, "Won", StringComparison.OrdinalIgnoreCase))
        .Sum(x => x.EstimatedValue);

    public decimal LostValue => allCards
        .Where(x => string.Equals(x.Status, "Lost", StringComparison.OrdinalIgnoreCase))
        .Sum(x => x.EstimatedValue);

    public async Task LoadAsync()
    {
        // A call made while a load is running returns at once instead of queueing, including the
        // reload after a move or an edit.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        StatusText = "Loading sales pipeline...";
        try
        {
            IReadOnlyList<Opportunity> opportunities = await opportunityService.GetAllAsync();
            Dictionary<int, string> businessNames = await businessService.GetBusinessNamesAsync();
            PipelineOpportunityCardViewModel[] cards = opportunities
                .Select(opportunity => new PipelineOpportunityCardViewModel(
                    opportunity,
                    businessNames.GetValueOrDefault(opportunity.BusinessId, $"Business #{opportunity.BusinessId}")))
                .ToArray();

            // Order matters here. The option lists need the new cards, filtering needs the
            // restored selections, and the metrics must be raised after allCards changes.
            allCards.Clear();
            allCards.AddRange(cards);
            RebuildFilterOptions();
            ApplyFilters();
            RaiseMetricsChanged();
            // This replaces the "x of y shown" text that ApplyFilters just set.
            StatusText = $"{allCards.Count:N0} opportunities loaded";
        }
        catch (Exception ex)
        {
            // On failure allCards and the columns keep their previous contents.
            StatusText = "Pipeline could not be loaded";
            await dialogService.ShowErrorAsync(
                "Sales Pipeline Load Error",
                "The sales pipeline could not be loaded.",
                ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task MoveOpportunityAsync(PipelineOpportunityCardViewModel card, string targetStage)
    {
        // An unknown target stage, or the card's current stage compared without regard to case,
        // makes the call a no-op.
        if (!OpportunityStages.IsValid(targetStage)
            || string.Equals(card.Stage, targetStage, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The permission check uses the raw AssignedUser, not the "Unassigned" display text.
        if (!await currentUserService.CanModifyAssignmentAsync(card.Opportunity.AssignedUser))
        {
            await dialogService.ShowWarningAsync(
                "Access Restricted",
                "Only the opportunity's assigned owner or an Administrator can move this opportunity.");
            return;
        }

        string previousStage = card.Stage;
        // The change is made on a copy, so the card keeps its original values if the save fails.
        Opportunity updated = Clone(card.Opportunity);
        updated.Stage = targetStage;

        if (string.Equals(targetStage, "Won", StringComparison.OrdinalIgnoreCase))
        {
            // Won forces probability to 100, stamps WonAt in UTC and clears the lost fields.
            updated.Status = "Won";
            updated.Probability = 100;
            updated.WonAt = DateTime.UtcNow;
            updated.LostAt = null;
            updated.LostReason = "";
        }
        else if (string.Equals(targetStage, "Lost", StringComparison.OrdinalIgnoreCase))
        {
            // Lost forces probability to 0 and stamps LostAt. Any existing LostReason is kept.
            updated.Status = "Lost";
            updated.Probability = 0;
            updated.LostAt = DateTime.UtcNow;
            updated.WonAt = null;
        }
        else
        {
            // Any other stage reopens the opportunity and clears both dates and the lost reason,
            // but leaves probability unchanged.
            updated.Status = "Open";
            updated.WonAt = null;
            updated.LostAt = null;
            updated.LostReason = "";
        }

        try
        {
            // The audit note uses the display labels of both stages as they are at the time of the
            // move.
            await opportunityService.SaveAsync(
                updated,
                currentUserService.Username,
                "Moved on Sales Pipeline from " + OpportunityStageLabels.Current.Label(previousStage)
                    + " to " + OpportunityStageLabels.Current.Label(targetStage));
            // The board is rebuilt from the service rather than patched locally, then the status
            // text is replaced with the move message.
            await LoadAsync();
            StatusText = $"{card.Name} moved to {OpportunityStageLabels.Current.Label(targetStage)}";
        }
        catch (Exception ex)
        {
            await dialogService.ShowErrorAsync(
                "Pipeline Stage Update Error",
                $"The opportunity could not be moved from {OpportunityStageLabels.Current.Label(previousStage)} to {OpportunityStageLabels.Current.Label(targetStage)}.",
                ex);
        }
    }

    /// <summary>
    /// Needs both a card and a handler. The handler edits a clone, so a cancelled edit leaves the
    /// card untouched, and the board reloads only when it reports a save.
    /// </summary>
    private async Task EditOpportunityAsync(PipelineOpportunityCardViewModel? card)
    {
        if (card is null || EditOpportunityHandler is null)
        {
            return;
        }

        Opportunity copy = Clone(card.Opportunity);
        bool saved = await EditOpportunityHandler(copy);
        if (saved)
        {
            await LoadAsync();
        }
    }

    private void ApplyFilters()
    {
        IEnumerable<PipelineOpportunityCardViewModel> filtered = allCards;
        // Search text is trimmed and matched case-insensitively as a substring of name, business,
        // type or shown owner. The owner and type filters need a case-insensitive exact match.
        string query = SearchText.Trim();
        if (!string.IsNullOrWhiteSpace(query))
        {
            filtered = filtered.Where(x =>
                x.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || x.BusinessName.Contains(query, StringComparison.OrdinalIgnoreCase)
                || x.Type.Contains(query, StringComparison.OrdinalIgnoreCase)
                || x.AssignedUser.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.Equals(SelectedOwner, "All owners", StringComparison.OrdinalIgnoreCase))
        {
            filtered = filtered.Where(x => string.Equals(x.AssignedUser, SelectedOwner, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.Equals(SelectedType, "All types", StringComparison.OrdinalIgnoreCase))
        {
            filtered = filtered.Where(x => string.Equals(x.Type, SelectedType, StringComparison.OrdinalIgnoreCase));
        }

        // The filter chain is materialized once, so each column's Where does not run it again.
        PipelineOpportunityCardViewModel[] visibleCards = filtered.ToArray();
        foreach (PipelineStageColumnViewModel column in Columns)
        {
            column.Replace(visibleCards
                .Where(x => string.Equals(x.Stage, column.Stage, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.ExpectedCloseDate ?? DateTime.MaxValue)
                .ThenByDescending(x => x.EstimatedValue));
        }

        // The count includes filtered cards whose stage has no visible column, even though no
        // column shows them.
        StatusText = $"{visibleCards.Length:N0} of {allCards.Count:N0} opportunities shown";
    }

    /// <summary>
    /// Distinct is case-insensitive, so the first casing seen is the one listed. The previous
    /// selection is restored only on an exact, case-sensitive Contains match, and otherwise falls
    /// back to "All".
    /// </summary>
    private void RebuildFilterOptions()
    {
        string ownerBeforeRefresh = SelectedOwner;
        string typeBeforeRefresh = SelectedType;

        Owners.Clear();
        Owners.Add("All owners");
        foreach (string owner in allCards.Select(x => x.AssignedUser)
                     .Where(x => !string.Equals(x, "Unassigned", StringComparison.OrdinalIgnoreCase))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(x => x))
        {
            Owners.Add(owner);
        }

        Types.Clear();
        Types.Add("All types");
        foreach (string type in allCards.Select(x => x.Type).Where(x => !string.IsNullOrWhiteSpace(x))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(x => x))
        {
            Types.Add(type);
        }

        // Backing fields are written directly so that no per-property filtering runs in the middle
        // of a rebuild. The caller applies the filters afterwards.
        selectedOwner = Owners.Contains(ownerBeforeRefresh) ? ownerBeforeRefresh : "All owners";
        selectedType = Types.Contains(typeBeforeRefresh) ? typeBeforeRefresh : "All types";
        OnPropertyChanged(nameof(SelectedOwner));
        OnPropertyChanged(nameof(SelectedType));
    }

    /// <summary>
    /// The fields are reset directly and notified, so filtering runs once instead of three times.
    /// </summary>
    private void ClearFilters()
    {
        searchText = "";
        selectedOwner = "All owners";
        selectedType = "All types";
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(SelectedOwner));
        OnPropertyChanged(nameof(SelectedType));
        ApplyFilters();
    }

    /// <summary>
    /// The metrics have no backing fields, so bound views update only when these notifications are
    /// raised.
    /// </summary>
    private void RaiseMetricsChanged()
    {
        OnPropertyChanged(nameof(OpenOpportunityCount));
        OnPropertyChanged(nameof(PipelineValue));
        OnPropertyChanged(nameof(WeightedPipeline));
        OnPropertyChanged(nameof(WonValue));
        OnPropertyChanged(nameof(LostValue));
    }

    /// <summary>
    /// A field-by-field copy used for moves and edits. Any Opportunity property not listed here is
    /// left at its default on the copy that gets saved.
    /// </summary>
    private static Opportunity Clone(Opportunity source)
        => new()
        {
            Id = source.Id,
            BusinessId = source.BusinessId,
            Name = source.Name,
            Type = source.Type,
            Stage = source.Stage,
            Status = source.Status,
            EstimatedValue = source.EstimatedValue,
            Probability = source.Probability,
            ExpectedCloseDate = source.ExpectedCloseDate,
            AssignedUser = source.AssignedUser,
            Description = source.Description,
            Notes = source.Notes,
            LostReason = source.LostReason,
            WonAt = source.WonAt,
            LostAt = source.LostAt,
            CreatedAt = source.CreatedAt,
            UpdatedAt = source.UpdatedAt
        };
}
