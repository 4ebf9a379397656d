/*
 * Severity-level notifications collected into an observable list that views can bind to, with
 * Clear to empty it.
 */
using System.Collections.ObjectModel;

namespace GARNODOR.App.Services;

public interface INotificationCenterService
{
    ObservableCollection<AppNotification> Notifications { get; }
    void Success(string title, string message);
    void Info(string title, string message);
    void Warning(string title, string message);
    void Error(string title, string message);
    void Clear();
}
