/*
 * Lets the user pick a CSV or XLSX file through a dialog or a drop, checks that it exists and has
 * one of those extensions, and fills display properties for it. A valid selection sets
 * HasValidFile and raises FileSelected with the path. A rejected one is reported through the
 * notification service and leaves the current selection unchanged. ClearFile resets the state and
 * raises FileCleared, while ResetState resets without the event, and UpdateFromInspection lets a
 * later step overwrite the type and size text.
 */
using System;
using System.IO;
using GARNODOR.App.Commands;
using GARNODOR.App.Services;

namespace GARNODOR.App.ViewModels.Import.Steps;

public class FileSelectionViewModel : ViewModelBase
{
    private readonly IDialogService dialogService;
    private readonly INotificationService notificationService;

    private bool hasValidFile;
    private string selectedFile = string.Empty;
    private string fileName = "No file selected";
    private string fileType = "";
    private string fileSize = "";
    private string lastModified = "";

    public FileSelectionViewModel(
        IDialogService dialogService,
        INotificationService notificationService)
    {
        this.dialogService = dialogService;
        this.notificationService = notificationService;

        BrowseCommand = new RelayCommand(_ => BrowseFile());
        ClearFileCommand = new RelayCommand(_ => ClearFile());
        // The command parameter is turned into a string with ToString; a null parameter becomes
        // null, which SelectFile ignores.
        SelectDroppedFileCommand = new RelayCommand(path => SelectFile(path?.ToString()));
    }

    public string SelectedFile
    {
        get => selectedFile;
        set => SetProperty(ref selectedFile, value);
    }

    public string FileName
    {
        get => fileName;
        set => SetProperty(ref fileName, value);
    }

    public string FileType
    {
        get => fileType;
        set => SetProperty(ref fileType, value);
    }

    public string FileSize
    {
        get => fileSize;
        set => SetProperty(ref fileSize, value);
    }

    public string LastModified
    {
        get => lastModified;
        set => SetProperty(ref lastModified, value);
    }

    public bool HasValidFile
    {
        get => hasValidFile;
        set => SetProperty(ref hasValidFile, value);
    }

    public System.Windows.Input.ICommand BrowseCommand { get; }
    public System.Windows.Input.ICommand ClearFileCommand { get; }
    public System.Windows.Input.ICommand SelectDroppedFileCommand { get; }

    public event Action<string>? FileSelected;
    public event Action? FileCleared;

    private void BrowseFile()
    {
        // Filter text is description|pattern pairs; the first pair offers both extensions
        // together.
        var path = dialogService.OpenFile(
            "Supported Files (*.csv;*.xlsx)|*.csv;*.xlsx|CSV Files (*.csv)|*.csv|Excel Files (*.xlsx)|*.xlsx");

        SelectFile(path);
    }

    private void SelectFile(string? path)
    {
        // A null or blank path is ignored with no message and no change to the current selection.
        if (string.IsNullOrWhiteSpace(path))
            return;

        if (!File.Exists(path))
        {
            notificationService.Warning("Invalid file", "Selected file does not exist.");
            return;
        }

        // Lowercasing makes the check case-insensitive, so "DATA.CSV" is accepted and FileType
        // shows "CSV".
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".csv" or ".xlsx"))
        {
            notificationService.Warning("Invalid file", "Unsupported file type. Please select a CSV or Excel file.");
            return;
        }

        var info = new FileInfo(path);

        SelectedFile = path;
        FileName = info.Name;
        FileType = extension.TrimStart('.').ToUpperInvariant();
        FileSize = FormatFileSize(info.Length);
        // Local last-write time on a 12-hour clock with AM/PM.
        LastModified = info.LastWriteTime.ToString("yyyy-MM-dd hh:mm tt");
        HasValidFile = true;

        notificationService.Info("File selected", info.Name);
        FileSelected?.Invoke(path);
    }

    public void ClearFile()
    {
        ResetState();
        FileCleared?.Invoke();
    }

    /// <summary>
    /// Public so an owner can reset the display without raising FileCleared.
    /// </summary>
    public void ResetState()
    {
        SelectedFile = string.Empty;
        FileName = "No file selected";
        FileType = "";
        FileSize = "";
        LastModified = "";
        HasValidFile = false;
    }

    public void UpdateFromInspection(string fileType, string fileSize)
    {
        FileType = fileType;
        FileSize = fileSize;
    }

    /// <summary>
    /// Uses 1024-byte steps: 1023 gives "1023 bytes", 1536 gives "1.5 KB"; N1 formats with the
    /// current culture's separators.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 1024)
            return $"{bytes} bytes";

        var kb = bytes / 1024d;
        if (kb < 1024)
            return $"{kb:N1} KB";

        var mb = kb / 1024d;
        if (mb < 1024)
            return $"{mb:N1} MB";

        var gb = mb / 1024d;
        return $"{gb:N1} GB";
    }
}
