using System.Windows;
using System.Windows.Input;
using GARNODOR.App.ViewModels.DataStudio;

namespace GARNODOR.App.Views.DataStudio;

public partial class MappingTemplateEditorWindow : Window
{
    public MappingTemplateEditorWindow(MappingTemplateEditorViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        // Let the ViewModel's commands close the window.
        viewModel.CloseRequested += Close;

        // Same ownership rule as the other dialogs: only own an open window, else centre on screen.
        if (Application.Current?.MainWindow is { IsLoaded: true } main && main != this)
        {
            Owner = main;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }

    /// <summary>
    /// This handler bubbles, so a focused control that handles Escape itself prevents the close.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the editor.
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    /// <summary>Dialog chrome has no OS title bar — the user drags it from here instead.</summary>
    private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, hence the check.
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
