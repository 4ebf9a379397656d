/*
 * Exports one of three whole datasets (businesses, opportunities or timeline activities) to a
 * timestamped CSV or Excel file in the folder IDataExportService resolves. The selected dataset
 * string drives both the preview count and the export switch. Businesses first get an
 * open-opportunity total filled in, while opportunities and activities are flattened into export
 * row types that replace business Ids with names. Only the activity query uses the From/To dates,
 * and the static column lists pair each header with a value selector.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using GARNODOR.App.Commands;
using GARNODOR.App.Services;
using GARNODOR.Core.Crm;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Reporting;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.Crm;
using GARNODOR.Services.Export;
using GARNODOR.Services.Opportunities;

namespace GARNODOR.App.ViewModels.DataExport;

public class DataExportViewModel : AsyncOperationViewModel
{
    private readonly IBusinessService businessService;
    private readonly IOpportunityService opportunityService;
    private readonly IBusinessCrmService crmService;
    private readonly IDataExportService dataExportService;

    /// <summary>
    /// Opportunity Value reads PipelineValue, which FillPipelineValuesAsync sets just before the
    /// businesses are written.
    /// </summary>
    private static readonly IReadOnlyList<ExportColumn<Business>> BusinessColumns =
    [
        new("Name", b => b.BusinessName),
        new("Type", b => b.IsPerson ? "Person" : "Business"),
        new("First Name", b => b.FirstName),
        new("Last Name", b => b.LastName),
        new("City", b => b.City),
        new("Province", b => b.Province),
        new("Postal Code", b => b.PostalCode),
        new("Phone", b => b.Phone),
        new("Email", b => b.Email),
        new("Website", b => b.Website),
        new("Category", b => b.Category),
        new("Industry", b => b.Industry),
        new("Status", b => b.Status),
        new("CRM Status", b => b.CrmStatus),
        new("Source", b => b.Source),
        new("Opportunity Value", b => b.PipelineValue),
        new("Manual Estimate", b => b.EstimatedOpportunityValue),
        new("Created", b => b.CreatedAt),
    ];

    private static readonly IReadOnlyList<ExportColumn<OpportunityExportRow>> OpportunityColumns =
    [
        new("Opportunity Name", r => r.Name),
        new("Business Name", r => r.BusinessName),
        new("Type", r => r.Type),
        new("Stage", r => r.Stage),
        new("Status", r => r.Status),
        new("Estimated Value", r => r.EstimatedValue),
        new("Probability (%)", r => r.Probability),
        new("Expected Close Date", r => r.ExpectedCloseDate),
        new("Assigned User", r => r.AssignedUser),
        new("Created", r => r.CreatedAt),
        new("Updated", r => r.UpdatedAt),
    ];

    /// <summary>
    /// Dates and times go into separate text columns; a missing due or completed time yields null
    /// through the null-conditional operator.
    /// </summary>
    private static readonly IReadOnlyList<ExportColumn<ActivityExportRow>> ActivityColumns =
    [
        new("Type", r => r.Type),
        new("Subject", r => r.Subject),
        new("Business Name", r => r.BusinessName),
        new("Description", r => r.Description),
        new("Status", r => r.Status),
        new("Assigned User", r => r.AssignedUser),
        new("Due Date", r => r.DueAt?.ToString("yyyy-MM-dd")),
        new("Due Time", r => r.DueAt?.ToString("HH:mm")),
        new("Completed Date", r => r.CompletedAt?.ToString("yyyy-MM-dd")),
        new("Completed Time", r => r.CompletedAt?.ToString("HH:mm")),
        new("Created By", r => r.CreatedBy),
        new("Created Date", r => r.CreatedAt.ToString("yyyy-MM-dd")),
        new("Created Time", r => r.CreatedAt.ToString("HH:mm")),
    ];

    private DateTime? fromDate;
    private DateTime? toDate;
    private string selectedDataset = "Businesses";
    private string statusMessage = "Choose a dataset to export.";
    /// <summary>
    /// -1 means no count has been taken for the current dataset; PreviewAsync and a successful
    /// export set it.
    /// </summary>
    private int previewCount = -1;
    private string resolvedExportFolder = "";

    /// <summary>
    /// These labels are matched verbatim in PreviewAsync, ExportAsync and
    /// IsActivityDateFilterVisible; a label that matches none of them falls to each switch's
    /// default.
    /// </summary>
    public ObservableCollection<string> Datasets { get; } = new()
    {
        "Businesses",
        "Opportunities",
        "Activities (Timeline)",
    };

    public DataExportViewModel(
        IBusinessService businessService,
        IOpportunityService opportunityService,
        IBusinessCrmService crmService,
        IDataExportService dataExportService,
        IApplicationDialogService dialogs) : base(dialogs)
    {
        this.businessService = businessService;
        this.opportunityService = opportunityService;
        this.crmService = crmService;
        this.dataExportService = dataExportService;

        PreviewCommand = new AsyncRelayCommand(async _ => await PreviewAsync());
        ExportCsvCommand = new AsyncRelayCommand(async _ => await ExportAsync(ExportFormat.Csv));
        ExportExcelCommand = new AsyncRelayCommand(async _ => await ExportAsync(ExportFormat.Excel));
    }

    public string SelectedDataset
    {
        get => selectedDataset;
        set
        {
            if (SetProperty(ref selectedDataset, value))
            {
                // A change of dataset clears the stale count until "Preview" is pressed again.
                PreviewCount = -1;
                // Whether the date pickers are visible depends on the dataset, so that property is
                // re-announced along with the change.
                OnPropertyChanged(nameof(IsActivityDateFilterVisible));
            }
        }
    }

    /// <summary>The date range only applies to the Timeline; export always covers all others in full.</summary>
    public bool IsActivityDateFilterVisible => SelectedDataset == "Activities (Timeline)";

    /// <summary>
    /// FromDate and ToDate are read only by LoadActivitiesAsync, and changing them does not reset
    /// PreviewCount.
    /// </summary>
    public DateTime? FromDate
    {
        get => fromDate;
        set => SetProperty(ref fromDate, value);
    }

    public DateTime? ToDate
    {
        get => toDate;
        set => SetProperty(ref toDate, value);
    }

    public string StatusMessage
    {
        get => statusMessage;
        set => SetProperty(ref statusMessage, value);
    }

    public int PreviewCount
    {
        get => previewCount;
        set => SetProperty(ref previewCount, value);
    }

    public string ExportFolderDescription => string.IsNullOrWhiteSpace(resolvedExportFolder)
        ? "Export a full dataset to CSV or Excel."
        : $"Export a full dataset to CSV or Excel, saved to {resolvedExportFolder}.";

    public ICommand PreviewCommand { get; }
    public ICommand ExportCsvCommand { get; }
    public ICommand ExportExcelCommand { get; }

    /// <summary>
    /// Resolves the export folder once so the description can name it, passing showSuccessMessage
    /// as false for this load.
    /// </summary>
    public Task LoadAsync() => ExecuteBusyAsync("Loading Data Export...", async _ =>
    {
        resolvedExportFolder = await dataExportService.ResolveExportFolderAsync();
        OnPropertyChanged(nameof(ExportFolderDescription));
    }, showSuccessMessage: false);

    private async Task PreviewAsync()
    {
        await ExecuteBusyAsync("Counting records...", async token =>
        {
            // Counts by loading the whole dataset, and an unrecognized dataset counts as 0.
            PreviewCount = SelectedDataset switch
            {
                "Businesses" => (await businessService.GetAllAsync()).Count,
                "Opportunities" => (await opportunityService.GetAllAsync()).Count,
                "Activities (Timeline)" => (await LoadActivitiesAsync(token)).Count,
                _ => 0,
            };
            StatusMessage = $"{PreviewCount:N0} record(s) match. Ready to export.";
        });
    }

    private async Task ExportAsync(ExportFormat format)
    {
        await ExecuteBusyAsync("Exporting...", async token =>
        {
            var folder = await dataExportService.ResolveExportFolderAsync();
            var extension = format == ExportFormat.Csv ? "csv" : "xlsx";
            var baseName = SelectedDataset switch
            {
                "Businesses" => "businesses-export",
                "Opportunities" => "opportunities-export",
                "Activities (Timeline)" => "activities-export",
                _ => "export",
            };
            // For example, Opportunities as Excel gives "opportunities-export-" followed by the
            // local yyyyMMdd-HHmmss time and ".xlsx" in the resolved folder.
            var filePath = Path.Combine(folder, $"{baseName}-{DateTime.Now:yyyyMMdd-HHmmss}.{extension}");

            int count;
            switch (SelectedDataset)
            {
                case "Businesses":
                {
                    var businesses = await businessService.GetAllAsync();
                    // Pipeline totals are filled in before writing so the Opportunity Value column
                    // has data.
                    await FillPipelineValuesAsync(businesses);
                    count = businesses.Count;
                    await WriteAsync(businesses, BusinessColumns, filePath, format, "Businesses");
                    break;
                }
                case "Opportunities":
                {
                    var opportunities = await opportunityService.GetAllAsync();
                    // The name lookup loads all businesses again; an opportunity whose business is
                    // missing from it is labelled "Business #" plus its Id.
                    var businessNamesForOpps = await BuildBusinessNameLookupAsync();
                    var rows = opportunities.Select(o => new OpportunityExportRow(o, businessNamesForOpps)).ToList();
                    count = rows.Count;
                    await WriteAsync(rows, OpportunityColumns, filePath, format, "Opportunities");
                    break;
                }
                case "Activities (Timeline)":
                {
                    var activities = await LoadActivitiesAsync(token);
                    var businessNamesForActivities = await BuildBusinessNameLookupAsync();
                    var rows = activities.Select(a => new ActivityExportRow(a, businessNamesForActivities)).ToList();
                    count = rows.Count;
                    await WriteAsync(rows, ActivityColumns, filePath, format, "Activities");
                    break;
                }
                // Returns before any file is written when the dataset is not one of the three
                // known labels.
                default:
                    StatusMessage = "Choose a dataset first.";
                    return;
            }

            // With zero rows the status reports nothing to export, and PreviewCount keeps its
            // previous value.
            if (count == 0)
            {
                StatusMessage = "Nothing to export.";
                return;
            }

            PreviewCount = count;
            StatusMessage = $"Exported {count:N0} record(s) to {filePath}.";
        });
    }

    /// <summary>
    /// Any format other than Excel goes to CSV, and sheetName is used only for Excel.
    /// </summary>
    private Task WriteAsync<T>(
        IEnumerable<T> items,
        IReadOnlyList<ExportColumn<T>> columns,
        string filePath,
        ExportFormat format,
        string sheetName) => format == ExportFormat.Excel
            ? dataExportService.ExportToExcelAsync(items, columns, filePath, sheetName)
            : dataExportService.ExportToCsvAsync(items, columns, filePath);

    private async Task<List<BusinessActivity>> LoadActivitiesAsync(CancellationToken token)
    {
        // ReportDateRange turns the optional From/To picker values into UTC bounds for the query,
        // and Take = int.MaxValue asks for every matching activity.
        var (fromUtc, toUtc) = ReportDateRange.ToUtcBounds(FromDate, ToDate);
        return await crmService.SearchActivitiesAsync(new ActivityQuery
        {
            FromUtc = fromUtc,
            ToUtc = toUtc,
            Take = int.MaxValue,
        }, token);
    }

    private async Task FillPipelineValuesAsync(List<Business> businesses)
    {
        // Sums EstimatedValue per business over opportunities whose Status is "Open" in any case.
        // A business with open deals of 5,000 and 2,500 and a won deal of 9,000 gets 7,500, and a
        // business with no open deal gets 0.
        var totals = (await opportunityService.GetAllAsync())
            .Where(o => string.Equals(o.Status, "Open", StringComparison.OrdinalIgnoreCase))
            .GroupBy(o => o.BusinessId)
            .ToDictionary(g => g.Key, g => g.Sum(o => o.EstimatedValue));

        foreach (var business in businesses)
            business.PipelineValue = totals.TryGetValue(business.Id, out var value) ? value : 0m;
    }

    private async Task<IReadOnlyDictionary<int, string>> BuildBusinessNameLookupAsync()
        => (await businessService.GetAllAsync()).ToDictionary(b => b.Id, b => b.BusinessName);
}

/// <summary>
/// Flattened copy of an Opportunity for export, with the business Id replaced by its name and the
/// stage turned into its display label.
/// </summary>
public sealed class OpportunityExportRow
{
    public string Name { get; }
    public string BusinessName { get; }
    public string Type { get; }
    public string Stage { get; }
    public string Status { get; }
    public decimal EstimatedValue { get; }
    public int Probability { get; }
    public DateTime? ExpectedCloseDate { get; }
    public string AssignedUser { get; }
    public DateTime CreatedAt { get; }
    public DateTime UpdatedAt { get; }

    public OpportunityExportRow(Opportunity o, IReadOnlyDictionary<int, string> businessNames)
    {
        Name = o.Name;
        // GetValueOrDefault supplies "Business #42" for Id 42 when the lookup has no entry for it.
        BusinessName = businessNames.GetValueOrDefault(o.BusinessId, $"Business #{o.BusinessId}");
        Type = o.Type;
        Stage = OpportunityStageLabels.Current.Label(o.Stage);
        Status = o.Status;
        EstimatedValue = o.EstimatedValue;
        Probability = o.Probability;
        ExpectedCloseDate = o.ExpectedCloseDate;
        AssignedUser = o.AssignedUser;
        CreatedAt = o.CreatedAt;
        UpdatedAt = o.UpdatedAt;
    }
}

/// <summary>
/// Flattened copy of a BusinessActivity for the timeline export, resolving the business name the
/// same way OpportunityExportRow does.
/// </summary>
public sealed class ActivityExportRow
{
    public string Type { get; }
    public string Subject { get; }
    public string BusinessName { get; }
    public string Description { get; }
    public string Status { get; }
    public string AssignedUser { get; }
    public DateTime? DueAt { get; }
    public DateTime? CompletedAt { get; }
    public string CreatedBy { get; }
    public DateTime CreatedAt { get; }

    public ActivityExportRow(BusinessActivity a, IReadOnlyDictionary<int, string> businessNames)
    {
        Type = a.Type;
        Subject = a.Subject;
        BusinessName = businessNames.GetValueOrDefault(a.BusinessId, $"Business #{a.BusinessId}");
        Description = a.Description;
        Status = a.Status;
        AssignedUser = a.AssignedUser;
        DueAt = a.DueAt;
        CompletedAt = a.CompletedAt;
        CreatedBy = a.CreatedBy;
        CreatedAt = a.CreatedAt;
    }
}
