
/*
 * Wraps a single-file open dialog that returns the chosen path, or null when cancelled, and passes
 * confirmations to ModernDialogWindow.Confirm.
 */
using Microsoft.Win32;

namespace GARNODOR.App.Services;

using GARNODOR.App.Views.Dialogs;

public class DialogService : IDialogService
{
    public string OpenFile(string filter)
    {
        var dialog = new OpenFileDialog
        {
            Filter = filter,
            CheckFileExists = true,
            Multiselect = false
        };

        // ShowDialog yields a bool?, so a null result counts as cancel.
        return dialog.ShowDialog() == true
            ? dialog.FileName
            : null;
    }

    public bool Confirm(string title, string message)
    {
        return
                ModernDialogWindow.Confirm(title, message);
    }
}
