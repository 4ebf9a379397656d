/*
 * Asynchronous dialogs for information, warnings and errors (with an optional exception), plus a
 * yes/no confirmation that returns the choice.
 */
using System.Threading.Tasks;

namespace GARNODOR.App.Services;

public interface IApplicationDialogService
{
    Task ShowInformationAsync(string title, string message);

    Task ShowWarningAsync(string title, string message);

    Task ShowErrorAsync(string title, string message, System.Exception? exception = null);

    Task<bool> ConfirmAsync(string title, string message);
}
