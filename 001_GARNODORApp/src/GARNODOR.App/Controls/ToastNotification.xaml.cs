/*
 * Code-behind for a toast control that exposes Title (default "Notification") and Message (default
 * empty) as dependency properties, so bindings and styles can set them.
 */
using System.Windows;
using System.Windows.Controls;

namespace GARNODOR.App.Controls;

public partial class ToastNotification : UserControl
{
    public ToastNotification()
    {
        InitializeComponent();
    }

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(ToastNotification),
            new PropertyMetadata("Notification"));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>
    /// The empty-string default means a toast shown without a message still binds a string, not
    /// null.
    /// </summary>
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(
            nameof(Message),
            typeof(string),
            typeof(ToastNotification),
            new PropertyMetadata(string.Empty));

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }
}
