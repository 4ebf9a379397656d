/*
 * Code-behind for a small labelled pill control that exposes two dependency properties for its
 * XAML to bind: Text, which defaults to "Status", and PillBackground, which defaults to a gray
 * brush.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GARNODOR.App.Controls;

public partial class StatusPill : UserControl
{
    public StatusPill()
    {
        InitializeComponent();
    }

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(StatusPill),
            new PropertyMetadata("Status"));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>
    /// Brushes.Gray is a frozen shared brush, so all instances can use it as their default.
    /// </summary>
    public static readonly DependencyProperty PillBackgroundProperty =
        DependencyProperty.Register(
            nameof(PillBackground),
            typeof(Brush),
            typeof(StatusPill),
            new PropertyMetadata(Brushes.Gray));

    public Brush PillBackground
    {
        get => (Brush)GetValue(PillBackgroundProperty);
        set => SetValue(PillBackgroundProperty, value);
    }
}
