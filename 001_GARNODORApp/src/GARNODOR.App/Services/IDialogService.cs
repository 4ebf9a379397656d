/*
 * Synchronous dialogs: pick a file using a filter string, or confirm a message.
 */
namespace GARNODOR.App.Services;

public interface IDialogService
{
    string OpenFile(string filter);
    bool Confirm(string title, string message);
}
