/*
 * Shows info, warning, error and confirmation dialogs through ModernDialogWindow and marshals each
 * onto the WPF UI thread. The async methods return completed tasks because the work runs
 * synchronously before they return. ShowErrorAsync also logs any exception through Serilog and
 * appends its message to the text shown.
 */
using System.Windows;


using GARNODOR.App.Views.Dialogs;



using Serilog;



namespace GARNODOR.App.Services;



public sealed class ApplicationDialogService : IApplicationDialogService

{

    public Task ShowInformationAsync(string title, string message)
    {
        RunOnUiThread(() => ModernDialogWindow.ShowInfo(title, message));

        return Task.CompletedTask;
    }



    public Task ShowWarningAsync(string title, string message)
    {
        RunOnUiThread(() => ModernDialogWindow.ShowWarning(title, message));

        return Task.CompletedTask;
    }



    public Task ShowErrorAsync(string title, string message, Exception exception = null)
    {
        if (exception is not null)
        {
            Log.Error(exception, "{Title}: {Message}", title, message);
        }

        var fullMessage = exception is null
            ? message
            : message + Environment.NewLine + Environment.NewLine + exception.Message;

        RunOnUiThread(() => ModernDialogWindow.ShowError(title, fullMessage));

        return Task.CompletedTask;
    }



    public Task<bool> ConfirmAsync(string title, string message)
    {
        var confirmed = false;

        // The dialog call runs synchronously on both paths, and Invoke blocks, so confirmed holds
        // the answer by the time the result is built.
        RunOnUiThread(() => confirmed = ModernDialogWindow.Confirm(title, message));

        return Task.FromResult(confirmed);
    }



    /// <summary>

    /// Presenting must happen on the UI thread, also when called from a background task.

    /// </summary>

    private static void RunOnUiThread(Action action)

    {

        var dispatcher = System.Windows.Application.Current?.Dispatcher;



        // With no application dispatcher, or when already on the UI thread, the action runs
        // directly.
        if (dispatcher is null || dispatcher.CheckAccess())

        {

            action();

        }

        else

        {

            dispatcher.Invoke(action);

        }

    }

}
