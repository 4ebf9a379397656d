using System.Windows;
using System.Windows.Input;
using GARNODOR.App.Views.Dialogs;
using GARNODOR.Core.Identity;

namespace GARNODOR.App.Views.Identity;

/// <summary>
/// Add or edit a user account — an app dialog rather than an inline editor. Everything the user enters
/// stays local to this window until Save validates and commits it; Cancel discards it all.
/// </summary>
public partial class UserEditorWindow : Window
{
    private readonly UserAccount? existingUser;

    /// <param name="user">The account being edited, or <c>null</c> to add a new one.</param>
    public UserEditorWindow(UserAccount? user)
    {
        InitializeComponent();

        existingUser = user;
        RoleBox.ItemsSource = UserRoles.All;

        if (user is null)
        {
            EditorHeading.Text = "Add User";
            RoleBox.SelectedItem = "Rep";
            ActiveCheckBox.IsChecked = true;
            PasswordHintText.Visibility = Visibility.Collapsed;
        }
        else
        {
            EditorHeading.Text = "Edit User";
            UsernameBox.Text = user.Username;
            UsernameBox.IsEnabled = false;
            DisplayNameBox.Text = user.DisplayName;
            RoleBox.SelectedItem = user.Role;
            ActiveCheckBox.IsChecked = user.IsActive;
            PasswordHintText.Visibility = Visibility.Visible;
        }

        // Put the cursor where typing is expected: new accounts start with the username, existing ones
        // with the display name (the username is read-only when editing).
        Loaded += (_, _) => (user is null ? UsernameBox : DisplayNameBox).Focus();
    }

    /// <summary>The committed username. Only meaningful once the dialog has returned <c>true</c>.</summary>
    public string Username => UsernameBox.Text.Trim();

    /// <summary>The committed display name. Only meaningful once the dialog has returned <c>true</c>.</summary>
    public string DisplayNameValue => DisplayNameBox.Text.Trim();

    /// <summary>The committed role. Only meaningful once the dialog has returned <c>true</c>.</summary>
    public string Role => RoleBox.SelectedItem as string ?? "Rep";

    /// <summary>The committed active flag. Only meaningful once the dialog has returned <c>true</c>.</summary>
    public bool IsAccountActive => ActiveCheckBox.IsChecked == true;

    /// <summary>
    /// The password entered, or an empty string when this was an edit and a blank password means "leave
    /// it alone". Only meaningful once the dialog has returned <c>true</c>.
    /// </summary>
    public string Password => PasswordBox.Password;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (existingUser is null && string.IsNullOrWhiteSpace(Username))
        {
            ModernDialogWindow.ShowWarning("User validation", "Username is required.");
            UsernameBox.Focus();
            return;
        }

        if (existingUser is null && string.IsNullOrEmpty(Password))
        {
            ModernDialogWindow.ShowWarning("User validation", "A password is required for a new user.");
            PasswordBox.Focus();
            return;
        }

        if (!string.IsNullOrEmpty(Password) && Password.Length < PasswordPolicy.MinimumLength)
        {
            ModernDialogWindow.ShowWarning("User validation",
                $"Password must be at least {PasswordPolicy.MinimumLength} characters.");
            PasswordBox.Focus();
            return;
        }

        if (!string.IsNullOrEmpty(Password) && Password != ConfirmPasswordBox.Password)
        {
            ModernDialogWindow.ShowWarning("User validation", "Passwords don't match.");
            ConfirmPasswordBox.Focus();
            return;
        }

        if (RoleBox.SelectedItem is null)
        {
            ModernDialogWindow.ShowWarning("User validation", "Choose a role.");
            return;
        }

        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Escape cancels the dialog and discards everything entered.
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
