/*
 * Keeps a bindable in-memory list of app notifications, newest first; the four level methods
 * differ only in the Level string they record.
 */
using System.Collections.ObjectModel;




namespace GARNODOR.App.Services;



public class NotificationCenterService : INotificationCenterService

{

    public ObservableCollection<AppNotification> Notifications { get; } = new();



    public void Success(string title, string message)

    {

        Add("Success", title, message);

    }



    public void Info(string title, string message)

    {

        Add("Info", title, message);

    }



    public void Warning(string title, string message)

    {

        Add("Warning", title, message);

    }



    public void Error(string title, string message)

    {

        Add("Error", title, message);

    }



    public void Clear()

    {

        Notifications.Clear();

    }



    private void Add(string level, string title, string message)

    {

        Notifications.Insert(

            0,

            new AppNotification

            {

                Level = level,

                Title = title,

                Message = message,

                CreatedAt = DateTime.Now

            });



        // The list is capped at 50. New entries go in at the front and the oldest are trimmed from
        // the end, so the 51st notification drops the earliest one.
        while (Notifications.Count > 50)

        {

            Notifications.RemoveAt(Notifications.Count - 1);

        }

    }

}
