/*
 * Shared engine for the tabular report screens. A subclass supplies the query, display name, file
 * prefix and export columns. This class runs the query through ExecuteBusyAsync, keeps every
 * returned row in Rows, and shows them 25 at a time through PageItems. The embedded Filter gets
 * RunAsync and ExportAsync as callbacks and supplies the From and To dates each query uses.
 * LoadAsync runs InitializeAsync before the first query, and each successful query resets paging
 * to page 1 before calling OnRowsLoadedAsync.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using GARNODOR.App.Commands;
using GARNODOR.App.Services;
using GARNODOR.Services.Export;

namespace GARNODOR.App.ViewModels.Reports;

public abstract class ReportViewModelBase<TRow> : AsyncOperationViewModel, IRefreshableReport
{
    private readonly IDataExportService dataExportService;
    private const int PageSize = 25;
    private string statusMessage = "";
    private int currentPage = 1;

    protected ReportViewModelBase(
        IDataExportService dataExportService,
        GARNODOR.Services.Settings.IUserPreferencesService userPreferencesService,
        string reportType,
        IApplicationDialogService dialogs)
        : base(dialogs)
    {
        this.dataExportService = dataExportService;
        Filter = new ReportFilterViewModel(RunAsync, ExportAsync, reportType, userPreferencesService);
        Rows = [];
        PageItems = [];

        // The predicates disable First and Previous on page 1, and Next and Last on the last page.
        // RefreshPageItems re-raises them after each page change.
        FirstPageCommand = new RelayCommand(_ => CurrentPage = 1, _ => CurrentPage > 1);
        PreviousPageCommand = new RelayCommand(_ => CurrentPage--, _ => CurrentPage > 1);
        NextPageCommand = new RelayCommand(_ => CurrentPage++, _ => CurrentPage < TotalPages);
        LastPageCommand = new RelayCommand(_ => CurrentPage = TotalPages, _ => CurrentPage < TotalPages);
    }

    protected abstract string ReportDisplayName { get; }

    protected abstract string ReportFileNamePrefix { get; }

    protected abstract Task<IReadOnlyList<TRow>> QueryAsync(DateTime? from, DateTime? to, CancellationToken cancellationToken);

    //why: only rows currently loaded are exported -- no separate store query
    protected abstract IReadOnlyList<ExportColumn<TRow>> BuildExportColumns();

    public ReportFilterViewModel Filter { get; }
    public ObservableCollection<TRow> Rows { get; }
    public ObservableCollection<TRow> PageItems { get; }
    public ICommand FirstPageCommand { get; }
    public ICommand PreviousPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand LastPageCommand { get; }

    public int CurrentPage
    {
        get => currentPage;
        set
        {
            // TotalPages is never below 1, so the clamp is valid on an empty report. With 60 rows
            // (3 pages), setting 4 stores 3 and Previous from page 1 stores 1.
            var clamped = Math.Clamp(value, 1, TotalPages);
            if (SetProperty(ref currentPage, clamped))
            {
                RefreshPageItems();
            }
        }
    }

    /// <summary>
    /// 60 rows / 25 = 2.4, rounded up to 3 pages; no rows still count as one page.
    /// </summary>
    public int TotalPages => Rows.Count == 0 ? 1 : (int)Math.Ceiling(Rows.Count / (double)PageSize);

    public string PageRangeDisplay
    {
        get
        {
            if (Rows.Count == 0)
            {
                return "No records";
            }

            // Page 3 of 60 rows gives start 51 and end min(75, 60) = 60, so "Showing 51-60 of 60".
            var start = ((CurrentPage - 1) * PageSize) + 1;
            var end = Math.Min(CurrentPage * PageSize, Rows.Count);
            return $"Showing {start:N0}-{end:N0} of {Rows.Count:N0}";
        }
    }

    public string StatusMessage
    {
        get => statusMessage;
        set => SetProperty(ref statusMessage, value);
    }

    public async Task LoadAsync()
    {
        // InitializeAsync goes first so overrides can load filter and schedule state before
        // RunAsync reads Filter.FromDate and Filter.ToDate.
        await InitializeAsync().ConfigureAwait(true);
        await RunAsync().ConfigureAwait(true);
    }

    //why: virtual default is a no-op; schedule-supporting reports override this to load the date-range preset and the schedule
    public virtual Task InitializeAsync() => Task.CompletedTask;

    public Task RunAsync() => ExecuteBusyAsync(
        $"Loading {ReportDisplayName}...",
        async token =>
        {
            // Rows is cleared only after the query returns, so a failed or cancelled query leaves
            // the previous rows and page in place.
            var rows = await QueryAsync(Filter.FromDate, Filter.ToDate, token).ConfigureAwait(true);
            Rows.Clear();
            foreach (var row in rows)
            {
                Rows.Add(row);
            }
            //why: reset + explicitly raise before refreshing so the pager label/buttons reflect the new,
            //empty-or-not TotalPages -- the clamp in CurrentPage.set alone won't necessarily notify a TotalPages
            //change when row count moves within the same page bucket
            currentPage = 1;
            OnPropertyChanged(nameof(CurrentPage));
            OnPropertyChanged(nameof(TotalPages));
            RefreshPageItems();
            StatusMessage = $"{Rows.Count:N0} record(s).";

            // Runs last, after Rows, paging and the status text are updated, so overrides see the
            // complete new set.
            await OnRowsLoadedAsync(token).ConfigureAwait(true);
        },
        reloadOnSuccess: false);

    protected virtual Task OnRowsLoadedAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    private void RefreshPageItems()
    {
        PageItems.Clear();
        foreach (var row in Rows.Skip((CurrentPage - 1) * PageSize).Take(PageSize))
        {
            PageItems.Add(row);
        }

        OnPropertyChanged(nameof(PageRangeDisplay));
        (FirstPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (PreviousPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (NextPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (LastPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    public Task ExportAsync(ExportFormat format) => ExecuteBusyAsync(
        "Exporting...",
        async token =>
        {
            // Checked inside the busy operation; with no rows loaded, only the status text changes
            // and no file is written.
            if (Rows.Count == 0)
            {
                StatusMessage = "Nothing to export -- refresh the report first.";
                return;
            }

            var folder = await dataExportService.ResolveExportFolderAsync().ConfigureAwait(true);
            // Any format other than Csv is written as xlsx through the Excel path.
            var extension = format == ExportFormat.Csv ? "csv" : "xlsx";
            // The name is the prefix, a local timestamp to the second and the extension, in the
            // resolved export folder. For example: rep-productivity-report-yyyyMMdd-HHmmss.csv.
            var filePath = Path.Combine(folder, $"{ReportFileNamePrefix}-{DateTime.Now:yyyyMMdd-HHmmss}.{extension}");
            var columns = BuildExportColumns();

            if (format == ExportFormat.Csv)
            {
                // Exports all of Rows, not just the visible page.
                await dataExportService.ExportToCsvAsync(Rows, columns, filePath, token).ConfigureAwait(true);
            }
            else
            {
                await dataExportService.ExportToExcelAsync(Rows, columns, filePath, ReportDisplayName, token).ConfigureAwait(true);
            }

            StatusMessage = $"Exported {Rows.Count:N0} record(s) to {filePath}.";
        },
        reloadOnSuccess: true);
}
