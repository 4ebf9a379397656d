/*
 * Command palette window bound to the same MainViewModel as MainWindow, which shows, positions and
 * hides it; clicking the backdrop runs CloseCommandPaletteCommand.
 */
using System.Windows;
using System.Windows.Input;
using GARNODOR.App.ViewModels;
using MessageBox = System.Windows.MessageBox; namespace GARNODOR.App.Views;

public partial class CommandPaletteWindow : Window
{
    public CommandPaletteWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// Called by MainWindow after showing; selecting all lets typing replace the earlier query.
    /// </summary>
    public void FocusSearchBox()
    {
        CommandPaletteSearchBox.Focus();
        CommandPaletteSearchBox.SelectAll();
    }

    private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
        {
            viewModel.CloseCommandPaletteCommand.Execute(null);
        }
    }
}
