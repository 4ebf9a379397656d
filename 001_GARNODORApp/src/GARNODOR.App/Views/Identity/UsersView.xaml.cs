/*
 * Code-behind for the user list: loads accounts on load, opens the editor on double-click, and
 * commits the page box on Enter.
 */
using System.Windows;
using System.Windows.Input;
using GARNODOR.App.ViewModels.Identity;

namespace GARNODOR.App.Views.Identity;

/// <summary>
/// Admin user-management tab. Loads the account list when the view is loaded.
/// </summary>
public partial class UsersView : System.Windows.Controls.UserControl
{
    public UsersView()
    {
        InitializeComponent();
    }

    private async void UsersView_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is UsersViewModel viewModel)
        {
            await viewModel.LoadAsync();
        }
    }

    private void UsersGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Runs only when a user is selected and the command allows it.
        if (DataContext is UsersViewModel viewModel && viewModel.SelectedUser is { } selected
            && viewModel.EditUserCommand.CanExecute(selected))
        {
            viewModel.EditUserCommand.Execute(selected);
        }
    }

    private void GoToLoginHistoryPageTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not System.Windows.Controls.TextBox textBox)
        {
            return;
        }

        // Pushes the typed page number to the view model immediately instead of waiting for focus
        // loss.
        textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
        e.Handled = true;
    }
}
