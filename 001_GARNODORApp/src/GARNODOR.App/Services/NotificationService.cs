
/*
 * Writes notifications to the Serilog log at the matching level. Success and info both log as
 * Information, and only errors also show an error dialog to the user.
 */
using GARNODOR.App.Views.Dialogs;
using Serilog;



namespace GARNODOR.App.Services;



public class NotificationService : INotificationService

{

    public void Success(string title, string message)

    {
        Log.Information("{Title}: {Message}", title, message);

    }



    public void Info(string title, string message)

    {
        Log.Information("{Title}: {Message}", title, message);

    }



    public void Warning(string title, string message)

    {
        Log.Warning("{Title}: {Message}", title, message);

    }



    public void Error(string title, string message)

    {
        Log.Error("{Title}: {Message}", title, message);

        ModernDialogWindow.ShowError(title, message);

    }

}
