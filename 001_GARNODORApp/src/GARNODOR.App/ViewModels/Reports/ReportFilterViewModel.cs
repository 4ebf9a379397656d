using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using GARNODOR.App.Commands;
using GARNODOR.Core.Reporting;
using GARNODOR.Services.Export;
using GARNODOR.Services.Settings;

namespace GARNODOR.App.ViewModels.Reports;

/// <summary>
/// Shared filter/toolbar state most report views need -- a date-range preset
/// chooser plus Refresh and CSV/Excel export buttons. Each report view
/// composes one of these rather than duplicating the same preset logic per
/// report. The selected range is persisted per report type through
/// <see cref="IUserPreferencesService"/>, so it is restored the next time
/// the report is opened.
/// </summary>
public sealed class ReportFilterViewModel : ViewModelBase
{
    private readonly Func<Task> onRefresh;
    private readonly Func<ExportFormat, Task> onExport;
    private readonly string reportType;
    private readonly IUserPreferencesService userPreferencesService;

    private DateTime? fromDate;
    private DateTime? toDate;
    /// <summary>
    /// This is true only while LoadAsync restores saved values, so the setters don't write
    /// half-restored state back to preferences.
    /// </summary>
    private bool suppressPersist;

    public ReportFilterViewModel(Func<Task> onRefresh, Func<ExportFormat, Task> onExport, string reportType, IUserPreferencesService userPreferencesService)
    {
        this.onRefresh = onRefresh;
        this.onExport = onExport;
        this.reportType = reportType;
        this.userPreferencesService = userPreferencesService;

        RefreshCommand = new AsyncRelayCommand(_ => onRefresh());
        ExportCsvCommand = new AsyncRelayCommand(_ => onExport(ExportFormat.Csv));
        ExportExcelCommand = new AsyncRelayCommand(_ => onExport(ExportFormat.Excel));

        // Seeds FromDate/ToDate for the constructor's preset ("All Time") before
        // LoadAsync() has a chance to restore anything -- LoadAsync() applies
        // whatever preset the user actually last picked for this report type.
        ApplyPreset();
    }

    public IReadOnlyList<string> Presets { get; } = new[]
    {
        "All Time",
        "Last 30 Days",
        "Last 90 Days",
        "This Quarter",
        "This Year",
        "Custom"
    };

    private string selectedPreset = "All Time";
    public string SelectedPreset
    {
        get => selectedPreset;
        set
        {
            // An unchanged preset neither recomputes nor persists. ApplyPreset runs first so the
            // saved dates are the preset's dates.
            if (!SetProperty(ref selectedPreset, value)) return;
            ApplyPreset();
            PersistState();
        }
    }

    public DateTime? FromDate
    {
        get => fromDate;
        set
        {
            // Only Custom dates are persisted here. Named-preset dates are set by ApplyPreset and
            // saved through the SelectedPreset setter.
            if (SetProperty(ref fromDate, value) && SelectedPreset == "Custom")
                PersistState();
        }
    }

    public DateTime? ToDate
    {
        get => toDate;
        set
        {
            if (SetProperty(ref toDate, value) && SelectedPreset == "Custom")
                PersistState();
        }
    }

    /// <summary>
    /// Descriptive label for the currently selected range -- reuses
    /// <see cref="ReportDateRangePresets.Describe"/> for a named preset,
    /// falling back to the actual chosen dates for a Custom range.
    /// </summary>
    public string DescribeSelectedRange()
    {
        if (SelectedPreset != "Custom")
            return ReportDateRangePresets.Describe(SelectedPreset);
        // With Custom, either end may be null. A missing start reads "the beginning", a missing
        // end reads "today", and both missing reads as all-time.
        return (FromDate, ToDate) switch
        {
            (null, null) => "all-time data",
            var (from, to) => $"{from?.ToString("MMM d, yyyy") ?? "the beginning"} to {to?.ToString("MMM d, yyyy") ?? "today"}"
        };
    }

    public bool IsCustomRangeEditable => SelectedPreset == "Custom";

    public ICommand RefreshCommand { get; }
    public ICommand ExportCsvCommand { get; }
    public ICommand ExportExcelCommand { get; }

    public async Task LoadAsync()
    {
        var preferences = await userPreferencesService.LoadAsync();
        var saved = preferences.GetOrCreateReportFilter(reportType);
        // Dates are restored before the preset. A saved Custom preset hits ApplyPreset's default
        // branch and keeps them, while a named preset recomputes them from today.
        suppressPersist = true;
        try
        {
            FromDate = saved.FromDate;
            ToDate = saved.ToDate;
            SelectedPreset = saved.SelectedPreset;
        }
        finally
        {
            suppressPersist = false;
        }
    }

    private void PersistState()
    {
        if (suppressPersist) return;
        // This is fire-and-forget. The setter does not wait for the save, and errors are swallowed
        // in PersistStateAsync.
        _ = PersistStateAsync();
    }

    private async Task PersistStateAsync()
    {
        try
        {
            // Preferences are loaded fresh on each save, and only this report type's filter entry
            // is changed.
            var preferences = await userPreferencesService.LoadAsync();
            var filter = preferences.GetOrCreateReportFilter(reportType);
            filter.SelectedPreset = SelectedPreset;
            filter.FromDate = FromDate;
            filter.ToDate = ToDate;
            await userPreferencesService.SaveAsync(preferences);
        }
        catch
        {
            // best-effort -- losing the saved filter is cosmetic, never fatal
        }
    }

    private void ApplyPreset()
    {
        var today = DateTime.Today;
        switch (SelectedPreset)
        {
            case "All Time":
                FromDate = null;
                ToDate = null;
                break;
            case "Last 30 Days":
                // FromDate is 30 days before today, and ToDate is today itself.
                FromDate = today.AddDays(-30);
                ToDate = today;
                break;
            case "Last 90 Days":
                FromDate = today.AddDays(-90);
                ToDate = today;
                break;
            case "This Quarter":
                // Example: August is month 8, so (7 / 3) * 3 + 1 = 7, and the quarter starts July
                // 1.
                var quarterStartMonth = ((today.Month - 1) / 3) * 3 + 1;
                FromDate = new DateTime(today.Year, quarterStartMonth, 1);
                ToDate = today;
                break;
            case "This Year":
                FromDate = new DateTime(today.Year, 1, 1);
                ToDate = today;
                break;
            default:
                // Custom -- leave whatever dates the user has already picked
                break;
        }
        // IsCustomRangeEditable has no setter, so its change is raised here whenever the preset is
        // applied.
        OnPropertyChanged(nameof(IsCustomRangeEditable));
    }
}
