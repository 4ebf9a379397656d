/*
 * Code-behind for the modal sign-in window, bridging the LoginWindow's controls and its
 * LoginViewModel. On load it awaits the view model's initialisation, then sets the heading, button
 * text and focus for first-run or normal sign-in. Password boxes are copied into the view model by
 * hand, and success, Cancel or Escape end the dialog through DialogResult.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GARNODOR.App.ViewModels.Identity;

namespace GARNODOR.App.Views.Identity;

/// <summary>
/// Modal login window. Shows two modes: first-run admin setup (when the identity store is empty) and
/// standard sign-in. Each call to <see cref="LoginViewModel.InitializeAsync" /> decides which mode applies.
/// </summary>
public partial class LoginWindow : Window
{
    public LoginWindow(LoginViewModel viewModel)
    {
        InitializeComponent();

        ViewModel = viewModel;
        DataContext = ViewModel;

        // Success closes the window with DialogResult true.
        viewModel.SignInSucceeded += OnSignInSucceeded;

        Loaded += LoginWindow_Loaded;
    }

    public LoginViewModel ViewModel { get; }

    /// <summary>
    /// async void because it is an event handler; the mode check must wait for InitializeAsync to
    /// finish.
    /// </summary>
    private async void LoginWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.InitializeAsync();

        if (ViewModel.IsFirstRun)
        {
            HeadingHint.Text = "Create the first admin account to get started.";
            SignInButton.Content = "Create Admin Account";
            DisplayNameBox.Focus();
        }
        else
        {
            HeadingHint.Text = "Sign in to continue.";
            SignInButton.Content = "Sign In";
            UsernameBox.Focus();
        }
    }

    private void OnSignInSucceeded()
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password cannot be data-bound, so each change is pushed into the view model
        // here.
        ViewModel.Password = PasswordBox.Password;
    }

    private void ConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        ViewModel.ConfirmPassword = ConfirmPasswordBox.Password;
    }

    private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            // DragMove is only valid while the left button is down.
            DragMove();
        }
    }

    /// <summary>
    /// Escape cancels the login dialog.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        e.Handled = true;
        DialogResult = false;
    }
}
