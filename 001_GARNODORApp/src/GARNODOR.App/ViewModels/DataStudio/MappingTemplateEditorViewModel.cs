/*
 * Edits one saved column-mapping template. The constructor parses the template's JSON dictionary
 * of source column to field key into one row per column, and each row offers the full field
 * catalog. SaveAsync checks the name, rejects two rows that share a field key, and rebuilds the
 * dictionary with the skip marker for unmapped rows. It then writes the name, JSON and
 * mapped-field count onto the same template object and persists it. DeleteAsync asks for
 * confirmation and removes the template by Id. On success, both set WasChanged and raise
 * CloseRequested.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows.Input;
using GARNODOR.App.Commands;
using GARNODOR.App.Services;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Importing.Mapping;
using GARNODOR.Core.Importing.Preview;
using GARNODOR.Services.DataStudio;
using GARNODOR.Services.Importing.Mapping;

namespace GARNODOR.App.ViewModels.DataStudio;

public class MappingTemplateEditorViewModel : ViewModelBase
{
    // Marker stored in MappingJson for a source column that is not mapped to any field.
    private const string SkipSentinel = "__SKIP__";

    /// <summary>
    /// SaveAsync writes the edited values onto this instance before calling the service, so the
    /// caller's object carries them even if the update then throws.
    /// </summary>
    private readonly MappingTemplate template;
    private readonly IDataStudioService dataStudioService;
    private readonly IApplicationDialogService dialogService;

    private string templateName;
    private bool wasChanged;
    private bool isBusy;
    private string statusMessage = "";

    public MappingTemplateEditorViewModel(
        MappingTemplate template,
        IDataStudioService dataStudioService,
        IApplicationDialogService dialogService,
        IColumnMappingService columnMappingService)
    {
        this.template = template;
        this.dataStudioService = dataStudioService;
        this.dialogService = dialogService;
        templateName = template.Name;

        // The full vocabulary of mappable fields -- pass an empty column list purely to
        // read the field catalog off the result, not to actually map anything yet.
        var availableFields = columnMappingService.MapColumns(Enumerable.Empty<PreviewColumn>()).AvailableFields;

        Dictionary<string, string> savedMapping;
        try
        {
            // Deserialize returns null for a JSON literal null, which the fallback turns into an
            // empty mapping.
            savedMapping = JsonSerializer.Deserialize<Dictionary<string, string>>(template.MappingJson) ?? [];
        }
        catch (JsonException)
        {
            // Shouldn't normally happen (DataStudio wrote this itself), but a template can
            // exist with its JSON mangled outside the app -- degrade gracefully rather than
            // failing to open the editor at all.
            savedMapping = [];
            StatusMessage = "This template's saved mapping data could not be read -- it may be corrupted. You can still rename or delete it, but the field list below is empty.";
        }

        // Ordering by key makes the row order independent of the order of properties in the stored
        // JSON.
        foreach (var (sourceColumn, targetValue) in savedMapping.OrderBy(p => p.Key))
        {
            // The skip marker is translated to the empty key, which the catalog uses for its "do
            // not map" entry. For example, {"Amount":"__SKIP__"} yields a row whose selection is
            // that entry.
            var fieldKey = targetValue == SkipSentinel ? "" : targetValue;
            var matchedField = availableFields.FirstOrDefault(f => f.FieldKey == fieldKey);

            Rows.Add(new MappingTemplateFieldRowViewModel
            {
                SourceColumn = sourceColumn,
                AvailableFields = availableFields,
                // An unrecognized field key (stale template, an older app version's
                // vocabulary) falls back to "do not map" rather than guessing.
                SelectedField = matchedField ?? availableFields.FirstOrDefault(f => f.FieldKey == "")
            });
        }

        // Both async commands route through methods that set IsBusy only after their early-exit
        // checks.
        SaveCommand = new AsyncRelayCommand(async _ => await SaveAsync());
        DeleteCommand = new AsyncRelayCommand(async _ => await DeleteAsync());
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke());
    }

    public ObservableCollection<MappingTemplateFieldRowViewModel> Rows { get; } = new();

    public string TemplateName
    {
        get => templateName;
        set => SetProperty(ref templateName, value);
    }

    public string StatusMessage
    {
        get => statusMessage;
        set => SetProperty(ref statusMessage, value);
    }

    public bool WasChanged
    {
        get => wasChanged;
        private set => SetProperty(ref wasChanged, value);
    }

    public bool IsBusy
    {
        get => isBusy;
        private set => SetProperty(ref isBusy, value);
    }

    public ICommand SaveCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand CloseCommand { get; }

    public event Action? CloseRequested;

    private async Task SaveAsync()
    {
        // The name is trimmed only when it is written to the template, so a name padded with
        // spaces passes this check and is stored trimmed.
        if (string.IsNullOrWhiteSpace(TemplateName))
        {
            StatusMessage = "Enter a name for this template.";
            return;
        }

        // Check for two raw columns on this one sheet mapping to the same target field
        // before building the dictionary, so the message can name the conflicting columns.
        var duplicates = Rows
            .Where(r => !string.IsNullOrEmpty(r.SelectedField?.FieldKey))
            .GroupBy(r => r.SelectedField!.FieldKey)
            .Where(g => g.Count() > 1)
            .Select(g => $"\"{g.Key}\" ({string.Join(", ", g.Select(r => r.SourceColumn))})")
            .ToList();

        // Rows with no selection or the empty key are filtered out, so any number of skipped
        // columns never conflict. For example, columns A and B both set to "amount" produce the
        // entry "amount" (A, B).
        if (duplicates.Count > 0)
        {
            var detail =
                "More than one column is mapped to the same field: "
                + string.Join("; ", duplicates)
                + ". Fix these first, then save.";

            StatusMessage = "Can't save -- " + detail;
            await dialogService.ShowErrorAsync("Can't Save Template", detail);
            return;
        }

        // Source columns came from the keys of the loaded dictionary, so they are unique here. A
        // null or empty selection is written back as the skip marker, which is the inverse of the
        // constructor's translation.
        var savedMapping = Rows.ToDictionary(
            r => r.SourceColumn,
            r => string.IsNullOrEmpty(r.SelectedField?.FieldKey) ? SkipSentinel : r.SelectedField!.FieldKey);

        IsBusy = true;
        StatusMessage = "Saving...";

        try
        {
            template.Name = TemplateName.Trim();
            template.MappingJson = JsonSerializer.Serialize(savedMapping);
            // For example, five rows with two skipped give a FieldCount of 3.
            template.FieldCount = savedMapping.Values.Count(v => v != SkipSentinel);

            await dataStudioService.UpdateTemplateAsync(template);
            WasChanged = true;
            await dialogService.ShowInformationAsync("Template Saved", $"\"{template.Name}\" has been updated.");
            // Closing is requested only after the confirmation dialog is awaited, so the editor
            // stays open while the dialog is shown.
            CloseRequested?.Invoke();
        }
        catch (Exception exception)
        {
            StatusMessage = "Couldn't save: " + exception.Message;
            await dialogService.ShowErrorAsync("Couldn't Save Template", "The template could not be saved.", exception);
        }
        finally
        {
            // Validation failures return before IsBusy is set, so this reset only follows an
            // actual save attempt.
            IsBusy = false;
        }
    }

    private async Task DeleteAsync()
    {
        // Nothing is changed and no status is set if the user declines.
        var confirmed = await dialogService.ConfirmAsync(
            "Delete Template",
            $"Delete the mapping template \"{template.Name}\"? This cannot be undone.");

        if (!confirmed)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = "Deleting...";

        try
        {
            // Deletion uses only the Id, so an unsaved rename in TemplateName has no effect here.
            await dataStudioService.DeleteTemplateAsync(template.Id);
            WasChanged = true;
            CloseRequested?.Invoke();
        }
        catch (Exception exception)
        {
            StatusMessage = "Couldn't delete: " + exception.Message;
            await dialogService.ShowErrorAsync("Couldn't Delete Template", "The template could not be deleted.", exception);
        }
        finally
        {
            IsBusy = false;
        }
    }
}

/// <summary>
/// Holds one editor row. It raises no change notifications, and SaveAsync reads SelectedField from
/// it directly.
/// </summary>
public class MappingTemplateFieldRowViewModel
{
    public string SourceColumn { get; set; } = "";
    public ImportFieldDefinition? SelectedField { get; set; }
    /// <summary>
    /// The constructor gives every row the same catalog instance.
    /// </summary>
    public List<ImportFieldDefinition> AvailableFields { get; set; } = [];
}
