/*
 * Drives a data studio screen that loads a summary, recent import sessions and mapping templates
 * from the data studio service and turns them into display rows. LoadAsync runs LoadCoreAsync
 * inside ExecuteBusyAsync. That method fills two full backing lists, one for sessions and one for
 * activity, and the matching Refresh*Page method copies the current page's slice into the bound
 * ObservableCollection. Templates are browsed one at a time through a clamped index. Starting an
 * import only raises StartImportRequested for a subscriber to handle. Editing opens a modal editor
 * and reloads if anything changed, while deleting asks for confirmation, deletes, then reloads
 * within the same busy scope.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using GARNODOR.App.Commands;
using GARNODOR.App.Services;
using GARNODOR.Core.Entities;
using GARNODOR.Services.DataStudio;
using GARNODOR.Services.Importing.Mapping;

namespace GARNODOR.App.ViewModels.DataStudio
{
    /// <summary>
    /// Keeps two client-side paged lists with the same shape: a full private list, a page size, a
    /// one-based current page, and a public collection holding only the visible slice.
    /// </summary>
    public class DataStudioViewModel : AsyncOperationViewModel
    {
        /// <summary>
        /// The data studio service does all loading and deleting; the dialog and column mapping
        /// services are also handed on to each template editor that this class opens.
        /// </summary>
        private readonly IDataStudioService dataStudioService;
        private readonly IApplicationDialogService applicationDialogService;
        private readonly IColumnMappingService columnMappingService;
        /// <summary>
        /// Zero-based position in Templates; the CurrentTemplateIndex setter keeps it in range, but
        /// ResetTemplateNavigationState writes it directly.
        /// </summary>
        private int currentTemplateIndex;
        /// <summary>
        /// Summary values are stored as preformatted strings and keep these defaults until the
        /// first load completes.
        /// </summary>
        private string totalSessions = "0";
        private string totalRecords = "0";
        private string templatesCount = "0";
        private string dataQualityScore = "N/A";
        private string statusMessage = "Data Studio ready.";
        /// <summary>
        /// One-based text for the go-to box; typing here does not navigate until
        /// GoToTemplateCommand parses it.
        /// </summary>
        private string goToTemplateInput = "";
        /// <summary>
        /// Every activity row built by the last load; RecentActivity only ever holds one page of
        /// it.
        /// </summary>
        private readonly List<DataStudioActivityViewModel> allRecentActivity = new();
        /// <summary>
        /// Offered to the view as choices, but the page size setter accepts any value of 1 or more.
        /// </summary>
        private static readonly int[] RecentActivityPageSizeChoices = { 5, 10, 20, 50, 100 };
        private int recentActivityPageSize = 5;
        private int recentActivityCurrentPage = 1;
        /// <summary>
        /// Every session row from the last load; ImportSessions only ever holds one page of it.
        /// </summary>
        private readonly List<DataStudioSessionViewModel> allImportSessions = new();
        private static readonly int[] ImportSessionsPageSizeChoices = { 5, 10, 20, 50, 100 };
        private int importSessionsPageSize = 5;
        private int importSessionsCurrentPage = 1;
        public ObservableCollection<DataStudioSessionViewModel> ImportSessions { get; } = new();
        /// <summary>
        /// Holds all templates, unlike the two paged collections; navigation picks one of them
        /// through CurrentTemplateIndex.
        /// </summary>
        public ObservableCollection<DataStudioTemplateViewModel> Templates { get; } = new();
        public ObservableCollection<DataStudioActivityViewModel> RecentActivity { get; } = new();

        public DataStudioViewModel(
            IDataStudioService dataStudioService,
            IApplicationDialogService applicationDialogService,
            IColumnMappingService columnMappingService)
            : base(applicationDialogService)
        {
            this.dataStudioService = dataStudioService;
            this.applicationDialogService = applicationDialogService;
            this.columnMappingService = columnMappingService;
            // Both import commands share StartImportAsync, and the label passed here is what the
            // event subscriber receives.
            StartCsvImportCommand = new AsyncRelayCommand(async _ => await StartImportAsync("CSV"));
            StartExcelImportCommand = new AsyncRelayCommand(async _ => await StartImportAsync("Excel"));
            RefreshCommand = new AsyncRelayCommand(async _ => await LoadAsync());
            // Command parameters are cast with as, so any parameter that is not a template row
            // arrives as null and is ignored.
            EditTemplateCommand = new RelayCommand(template => EditTemplate(template as DataStudioTemplateViewModel));
            DeleteTemplateCommand = new AsyncRelayCommand(async template => await DeleteTemplateAsync(template as DataStudioTemplateViewModel));
            // These can-execute checks only grey out the buttons; the index setter clamps
            // regardless. RaiseTemplateNavigationCanExecuteChanged re-evaluates them after each
            // move or reload.
            NextTemplateCommand = new RelayCommand(_ => CurrentTemplateIndex++, _ => CurrentTemplateIndex < Templates.Count - 1);
            BackTemplateCommand = new RelayCommand(_ => CurrentTemplateIndex--, _ => CurrentTemplateIndex > 0);
            GoToTemplateCommand = new RelayCommand(_ => GoToTemplate());
            // The predicates keep each page within 1..TotalPages, and the page setters clamp as
            // well. Refresh*Page re-raises these checks after every page change.
            RecentActivityFirstPageCommand = new RelayCommand(_ => RecentActivityCurrentPage = 1, _ => RecentActivityCurrentPage > 1);
            RecentActivityPreviousPageCommand = new RelayCommand(_ => RecentActivityCurrentPage--, _ => RecentActivityCurrentPage > 1);
            RecentActivityNextPageCommand = new RelayCommand(_ => RecentActivityCurrentPage++, _ => RecentActivityCurrentPage < RecentActivityTotalPages);
            RecentActivityLastPageCommand = new RelayCommand(_ => RecentActivityCurrentPage = RecentActivityTotalPages, _ => RecentActivityCurrentPage < RecentActivityTotalPages);
            ImportSessionsFirstPageCommand = new RelayCommand(_ => ImportSessionsCurrentPage = 1, _ => ImportSessionsCurrentPage > 1);
            ImportSessionsPreviousPageCommand = new RelayCommand(_ => ImportSessionsCurrentPage--, _ => ImportSessionsCurrentPage > 1);
            ImportSessionsNextPageCommand = new RelayCommand(_ => ImportSessionsCurrentPage++, _ => ImportSessionsCurrentPage < ImportSessionsTotalPages);
            ImportSessionsLastPageCommand = new RelayCommand(_ => ImportSessionsCurrentPage = ImportSessionsTotalPages, _ => ImportSessionsCurrentPage < ImportSessionsTotalPages);
        }

        public IReadOnlyList<int> RecentActivityPageSizeOptions => RecentActivityPageSizeChoices;
        public IReadOnlyList<int> ImportSessionsPageSizeOptions => ImportSessionsPageSizeChoices;
        public ICommand StartCsvImportCommand { get; }
        public ICommand StartExcelImportCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand EditTemplateCommand { get; }
        public ICommand DeleteTemplateCommand { get; }
        public ICommand NextTemplateCommand { get; }
        public ICommand BackTemplateCommand { get; }
        public ICommand GoToTemplateCommand { get; }
        public ICommand RecentActivityFirstPageCommand { get; }
        public ICommand RecentActivityPreviousPageCommand { get; }
        public ICommand RecentActivityNextPageCommand { get; }
        public ICommand RecentActivityLastPageCommand { get; }
        public ICommand ImportSessionsFirstPageCommand { get; }
        public ICommand ImportSessionsPreviousPageCommand { get; }
        public ICommand ImportSessionsNextPageCommand { get; }
        public ICommand ImportSessionsLastPageCommand { get; }

        /// <summary>
        /// Raised with "CSV" or "Excel"; the null-conditional call means nothing happens when no
        /// handler is attached.
        /// </summary>
        public event Action<string>? StartImportRequested;

        public string TotalSessions { get => totalSessions; set => SetProperty(ref totalSessions, value); }
        public string TotalRecords { get => totalRecords; set => SetProperty(ref totalRecords, value); }
        public string TemplatesCount { get => templatesCount; set => SetProperty(ref templatesCount, value); }
        public string DataQualityScore { get => dataQualityScore; set => SetProperty(ref dataQualityScore, value); }
        public string StatusMessage { get => statusMessage; set => SetProperty(ref statusMessage, value); }

        /// <summary>
        /// The setter clamps into the valid range: with 3 templates, 5 becomes 2 and -1 becomes 0,
        /// and an empty list always gives 0. Dependent properties are raised only when the stored
        /// value actually changes.
        /// </summary>
        public int CurrentTemplateIndex
        {
            get => currentTemplateIndex;
            private set
            {
                var clamped = Templates.Count == 0 ? 0 : Math.Clamp(value, 0, Templates.Count - 1);
                if (SetProperty(ref currentTemplateIndex, clamped))
                {
                    OnPropertyChanged(nameof(CurrentTemplate));
                    OnPropertyChanged(nameof(CurrentTemplatePositionDisplay));
                    // Writes the backing field and raises the change by hand, keeping the go-to
                    // box in step: a clamped index of 2 shows "3".
                    goToTemplateInput = (clamped + 1).ToString();
                    OnPropertyChanged(nameof(GoToTemplateInput));
                    RaiseTemplateNavigationCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// The getter returns null when the list is empty. The setter lets a bound selector move
        /// the index, ignoring null and items not found in Templates.
        /// </summary>
        public DataStudioTemplateViewModel? CurrentTemplate
        {
            get => Templates.Count == 0 ? null : Templates[CurrentTemplateIndex];
            set
            {
                if (value is null)
                    return;
                var index = Templates.IndexOf(value);
                if (index >= 0 && index != CurrentTemplateIndex)
                    CurrentTemplateIndex = index;
            }
        }

        public bool HasTemplates => Templates.Count > 0;
        /// <summary>
        /// With index 0 and 3 templates this reads "Template 1 of 3".
        /// </summary>
        public string CurrentTemplatePositionDisplay => Templates.Count == 0
            ? "No templates saved"
            : $"Template {CurrentTemplateIndex + 1:N0} of {Templates.Count:N0}";

        public string GoToTemplateInput { get => goToTemplateInput; set => SetProperty(ref goToTemplateInput, value); }

        /// <summary>
        /// Values below 1 become 1. A real change resets to page 1 and raises TotalPages, since the
        /// page count depends on the size.
        /// </summary>
        public int RecentActivityPageSize
        {
            get => recentActivityPageSize;
            set
            {
                var normalized = Math.Max(1, value);
                if (!SetProperty(ref recentActivityPageSize, normalized))
                    return;
                // Sets the field directly and refreshes explicitly, so the slice is rebuilt even
                // when the page was already 1.
                recentActivityCurrentPage = 1;
                OnPropertyChanged(nameof(RecentActivityCurrentPage));
                OnPropertyChanged(nameof(RecentActivityTotalPages));
                RefreshRecentActivityPage();
            }
        }

        public int RecentActivityCurrentPage
        {
            get => recentActivityCurrentPage;
            set
            {
                // Clamps to 1..TotalPages: with 12 items at size 5 there are 3 pages, so a request
                // for 4 stores 3. The slice is rebuilt only on a change.
                var normalized = Math.Clamp(value, 1, RecentActivityTotalPages);
                if (SetProperty(ref recentActivityCurrentPage, normalized))
                    RefreshRecentActivityPage();
            }
        }

        /// <summary>
        /// An empty list counts as 1 page, which keeps the Math.Clamp range valid. With 12 items at
        /// size 5, Ceiling(2.4) gives 3.
        /// </summary>
        public int RecentActivityTotalPages => allRecentActivity.Count == 0
            ? 1
            : (int)Math.Ceiling(allRecentActivity.Count / (double)RecentActivityPageSize);

        public string RecentActivityPageRangeDisplay
        {
            get
            {
                if (allRecentActivity.Count == 0)
                    return "No activity";
                // Page 3 at size 5 with 12 items gives start 11 and end Min(15, 12) = 12, so the
                // text reads "Showing 11-12 of 12".
                var start = ((RecentActivityCurrentPage - 1) * RecentActivityPageSize) + 1;
                var end = Math.Min(RecentActivityCurrentPage * RecentActivityPageSize, allRecentActivity.Count);
                return $"Showing {start:N0}-{end:N0} of {allRecentActivity.Count:N0}";
            }
        }

        /// <summary>
        /// Follows the same rules as RecentActivityPageSize, applied to the session list.
        /// </summary>
        public int ImportSessionsPageSize
        {
            get => importSessionsPageSize;
            set
            {
                var normalized = Math.Max(1, value);
                if (!SetProperty(ref importSessionsPageSize, normalized))
                    return;
                // As with activity paging, sets the field directly so the refresh below always
                // runs.
                importSessionsCurrentPage = 1;
                OnPropertyChanged(nameof(ImportSessionsCurrentPage));
                OnPropertyChanged(nameof(ImportSessionsTotalPages));
                RefreshImportSessionsPage();
            }
        }

        public int ImportSessionsCurrentPage
        {
            get => importSessionsCurrentPage;
            set
            {
                // With 7 sessions at size 5 there are 2 pages, so any larger request stores 2.
                var normalized = Math.Clamp(value, 1, ImportSessionsTotalPages);
                if (SetProperty(ref importSessionsCurrentPage, normalized))
                    RefreshImportSessionsPage();
            }
        }

        /// <summary>
        /// Reports 1 page for an empty list so the clamp in ImportSessionsCurrentPage always has
        /// max ≥ min.
        /// </summary>
        public int ImportSessionsTotalPages => allImportSessions.Count == 0
            ? 1
            : (int)Math.Ceiling(allImportSessions.Count / (double)ImportSessionsPageSize);

        public string ImportSessionsPageRangeDisplay
        {
            get
            {
                if (allImportSessions.Count == 0)
                    return "No sessions";
                // Page 2 at size 5 with 7 sessions reads "Showing 6-7 of 7".
                var start = ((ImportSessionsCurrentPage - 1) * ImportSessionsPageSize) + 1;
                var end = Math.Min(ImportSessionsCurrentPage * ImportSessionsPageSize, allImportSessions.Count);
                return $"Showing {start:N0}-{end:N0} of {allImportSessions.Count:N0}";
            }
        }

        /// <summary>
        /// Non-numeric input is ignored. The one-based number goes through the clamping setter, so
        /// "10" with 4 templates lands on index 3.
        /// </summary>
        private void GoToTemplate()
        {
            if (int.TryParse(GoToTemplateInput, out var oneBased))
                CurrentTemplateIndex = oneBased - 1;
        }

        /// <summary>
        /// The casts succeed because the constructor creates both commands as RelayCommand.
        /// </summary>
        private void RaiseTemplateNavigationCanExecuteChanged()
        {
            (NextTemplateCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (BackTemplateCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Used after Templates is rebuilt. It bypasses the setter because the index may already be
        /// 0 while the list behind it changed, and the setter would then raise nothing.
        /// HasTemplates is only announced here.
        /// </summary>
        private void ResetTemplateNavigationState()
        {
            currentTemplateIndex = 0;
            OnPropertyChanged(nameof(CurrentTemplateIndex));
            OnPropertyChanged(nameof(CurrentTemplate));
            OnPropertyChanged(nameof(CurrentTemplatePositionDisplay));
            OnPropertyChanged(nameof(HasTemplates));
            goToTemplateInput = Templates.Count == 0 ? "" : "1";
            OnPropertyChanged(nameof(GoToTemplateInput));
            RaiseTemplateNavigationCanExecuteChanged();
        }

        /// <summary>
        /// The entry point for RefreshCommand and for reloading after an edit; the busy wrapper
        /// supplies the message and token.
        /// </summary>
        public Task LoadAsync() => ExecuteBusyAsync("Loading Data Studio...", LoadCoreAsync);

        /// <summary>
        /// Awaits summary, sessions and templates one after another, then fills the properties and
        /// lists. DeleteTemplateAsync calls this directly so the reload shares its busy scope.
        /// </summary>
        private async Task LoadCoreAsync(CancellationToken cancellationToken)
        {
            StatusMessage = "Loading Data Studio...";
            var summary = await dataStudioService.GetSummaryAsync();
            var sessions = await dataStudioService.GetRecentSessionsAsync();
            var templates = await dataStudioService.GetTemplatesAsync();

            TotalSessions = summary.TotalSessions.ToString("N0");
            TotalRecords = summary.TotalRecords.ToString("N0");
            TemplatesCount = summary.TemplatesCount.ToString("N0");
            DataQualityScore = summary.DataQualityScore;

            // The list is replaced wholesale, so paging returns to page 1 and the total is
            // re-announced before the slice is rebuilt.
            allImportSessions.Clear();
            foreach (var session in sessions)
                allImportSessions.Add(MapSession(session));
            importSessionsCurrentPage = 1;
            OnPropertyChanged(nameof(ImportSessionsCurrentPage));
            OnPropertyChanged(nameof(ImportSessionsTotalPages));
            RefreshImportSessionsPage();

            // Navigation is reset after the rebuild so the index and go-to text point at the first
            // template, or are blank when there are none.
            Templates.Clear();
            foreach (var template in templates)
                Templates.Add(MapTemplate(template));
            ResetTemplateNavigationState();

            // Built from the raw entity lists, after sessions and templates are both loaded.
            BuildRecentActivity(sessions, templates);
            StatusMessage = "Data Studio loaded.";
        }

        /// <summary>
        /// Task.Yield returns control once before the event is raised, so handlers run in a later
        /// continuation inside the busy scope instead of synchronously within the command call.
        /// </summary>
        private async Task StartImportAsync(string type)
        {
            await ExecuteBusyAsync($"Starting new {type} import session...",
                async _ =>
                {
                    StatusMessage = $"Starting new {type} import session...";
                    await Task.Yield();
                    StartImportRequested?.Invoke(type);
                });
        }

        /// <summary>
        /// ShowDialog blocks until the editor window closes. A reload is started only if the editor
        /// reports a change, and it is not awaited here.
        /// </summary>
        private void EditTemplate(DataStudioTemplateViewModel? item)
        {
            if (item == null) return;
            var editorMvvm = new MappingTemplateEditorViewModel(item.Source, dataStudioService, applicationDialogService, columnMappingService);
            var window = new Views.DataStudio.MappingTemplateEditorWindow(editorMvvm);
            window.ShowDialog();
            if (editorMvvm.WasChanged)
                LoadAsync();
        }

        /// <summary>
        /// Confirmation is asked before entering the busy scope. The delete uses the entity id kept
        /// in Source, and the reload passes the same cancellation token.
        /// </summary>
        private async Task DeleteTemplateAsync(DataStudioTemplateViewModel? item)
        {
            if (item == null) return;
            var confirmed = await applicationDialogService.ConfirmAsync(
                "Delete Template",
                $"Delete the mapping template \"{item.Name}\"? This cannot be undone.");
            if (!confirmed) return;

            await ExecuteBusyAsync($"Deleting '{item.Name}'...", async token =>
            {
                await dataStudioService.DeleteTemplateAsync(item.Source.Id);
                await LoadCoreAsync(token);
            });
        }

        /// <summary>
        /// Lists sessions first and templates second, in the order the service returned them, with
        /// no sorting. Sessions without CompletedAt show "In progress".
        /// </summary>
        private void BuildRecentActivity(List<ImportSession> sessions, List<MappingTemplate> templates)
        {
            allRecentActivity.Clear();
            foreach (var session in sessions)
            {
                allRecentActivity.Add(new DataStudioActivityViewModel
                {
                    Icon = "✓",
                    Title = $"Import session: {session.Name}",
                    Description = $"{session.ImportedRows:N0} records • {session.Status}",
                    Time = session.CompletedAt?.ToLocalTime().ToString("yyyy-MM-dd hh:mm tt") ?? "In progress"
                });
            }

            // Template rows are dated by creation date only, while session rows carry a 12-hour
            // time with an AM/PM marker.
            foreach (var template in templates)
            {
                allRecentActivity.Add(new DataStudioActivityViewModel
                {
                    Icon = "◇",
                    Title = $"Template available: {template.Name}",
                    Description = $"{template.FileType} • {template.FieldCount} fields",
                    Time = template.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd")
                });
            }

            // The placeholder means the list is never empty after a load, so "No activity" shows
            // only before the first load.
            if (allRecentActivity.Count == 0)
            {
                allRecentActivity.Add(new DataStudioActivityViewModel
                {
                    Icon = "i",
                    Title = "No recent activity",
                    Description = "Start your first import session.",
                    Time = "Now"
                });
            }
            // A rebuilt list always starts on page 1; the field is set directly so the refresh
            // below runs unconditionally.
            recentActivityCurrentPage = 1;
            OnPropertyChanged(nameof(RecentActivityCurrentPage));
            OnPropertyChanged(nameof(RecentActivityTotalPages));
            RefreshRecentActivityPage();
        }

        /// <summary>
        /// Page 2 at size 5 skips 5 and takes 5, which shows items 6 through 10. Afterwards it
        /// refreshes the range text and all four paging buttons.
        /// </summary>
        private void RefreshRecentActivityPage()
        {
            RecentActivity.Clear();
            foreach (var item in allRecentActivity.Skip((RecentActivityCurrentPage - 1) * RecentActivityPageSize).Take(RecentActivityPageSize))
                RecentActivity.Add(item);
            OnPropertyChanged(nameof(RecentActivityPageRangeDisplay));
            (RecentActivityFirstPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (RecentActivityPreviousPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (RecentActivityNextPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (RecentActivityLastPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Same slicing as RefreshRecentActivityPage, applied to the session list and its buttons.
        /// </summary>
        private void RefreshImportSessionsPage()
        {
            ImportSessions.Clear();
            foreach (var item in allImportSessions.Skip((ImportSessionsCurrentPage - 1) * ImportSessionsPageSize).Take(ImportSessionsPageSize))
                ImportSessions.Add(item);
            OnPropertyChanged(nameof(ImportSessionsPageRangeDisplay));
            (ImportSessionsFirstPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ImportSessionsPreviousPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ImportSessionsNextPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ImportSessionsLastPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Counts become N0-formatted strings, and completion time is converted to local time,
        /// falling back to "In progress" when absent.
        /// </summary>
        private static DataStudioSessionViewModel MapSession(ImportSession session)
        {
            return new DataStudioSessionViewModel
            {
                Name = session.Name,
                SourceType = session.FileType,
                Status = session.Status,
                Records = session.ImportedRows.ToString("N0"),
                Warnings = session.WarningCount.ToString("N0"),
                Errors = session.ErrorCount.ToString("N0"),
                Duplicates = session.DuplicateCount.ToString("N0"),
                LastUpdated = session.CompletedAt?.ToLocalTime().ToString("yyyy-MM-dd hh:mm tt") ?? "In progress"
            };
        }

        /// <summary>
        /// Keeps the entity in Source because EditTemplate passes it to the editor and
        /// DeleteTemplateAsync needs its Id.
        /// </summary>
        private static DataStudioTemplateViewModel MapTemplate(MappingTemplate template)
        {
            return new DataStudioTemplateViewModel
            {
                Name = template.Name,
                Format = template.FileType,
                FieldCount = $"{template.FieldCount} fields",
                Description = template.Description,
                Source = template
            };
        }

    }

    /// <summary>
    /// A plain row of preformatted strings with no change notification, so refreshed data replaces
    /// rows rather than updating them.
    /// </summary>
    public class DataStudioSessionViewModel
    {
        public string Name { get; set; } = "";
        public string SourceType { get; set; } = "";
        public string Status { get; set; } = "";
        public string Records { get; set; } = "";
        public string Warnings { get; set; } = "";
        public string Errors { get; set; } = "";
        public string Duplicates { get; set; } = "";
        public string LastUpdated { get; set; } = "";
    }

    public class DataStudioTemplateViewModel
    {
        public string Name { get; set; } = "";
        public string Format { get; set; } = "";
        public string FieldCount { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// Defaults to a new MappingTemplate so Source is never null, even on a row built without
        /// one.
        /// </summary>
        public MappingTemplate Source { get; set; } = new();
    }

    /// <summary>
    /// Display-only activity row; Icon holds a single text symbol and Time is already formatted.
    /// </summary>
    public class DataStudioActivityViewModel
    {
        public string Icon { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string Time { get; set; } = "";
    }
}
