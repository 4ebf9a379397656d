/*
 * Drives a sign-in screen with two modes. When InitializeAsync finds no user accounts, the single
 * SignInCommand creates the first administrator from the entered username, display name and
 * matching passwords; otherwise it checks existing credentials. On success, either path hands the
 * account to the current-user service, records a "SignedIn" history entry and raises
 * SignInSucceeded. Failures show only through ErrorMessage, and IsBusy stays true while a service
 * call runs. InitializeAsync must run before the command is used, because IsFirstRun stays false
 * until it does.
 */
using System.Windows.Input;
using GARNODOR.App.Commands;
using GARNODOR.Core.Identity;
using GARNODOR.Data.Repositories;
using GARNODOR.Services.Identity;

namespace GARNODOR.App.ViewModels.Identity;

public class LoginViewModel : ViewModelBase
{
    private readonly IUserAccountService userAccountService;
    private readonly ICurrentUserService currentUserService;
    private readonly ILoginHistoryRepository loginHistoryRepository;
    private bool isFirstRun;
    private bool isBusy;
    private string username = "";
    private string password = "";
    private string displayName = "";
    private string confirmPassword = "";
    private string errorMessage = "";

    public LoginViewModel(
        IUserAccountService userAccountService,
        ICurrentUserService currentUserService,
        ILoginHistoryRepository loginHistoryRepository)
    {
        this.userAccountService = userAccountService;
        this.currentUserService = currentUserService;
        this.loginHistoryRepository = loginHistoryRepository;
        // The command parameter is ignored; the bound field values are read when the command runs.
        SignInCommand = new AsyncRelayCommand(async _ => await SignInAsync());
    }

    public bool IsFirstRun
    {
        get => isFirstRun;
        set => SetProperty(ref isFirstRun, value);
    }

    public string Username
    {
        get => username;
        set => SetProperty(ref username, value);
    }

    public string Password
    {
        get => password;
        set => SetProperty(ref password, value);
    }

    public string DisplayName
    {
        get => displayName;
        set => SetProperty(ref displayName, value);
    }

    public string ConfirmPassword
    {
        get => confirmPassword;
        set => SetProperty(ref confirmPassword, value);
    }

    public string ErrorMessage
    {
        get => errorMessage;
        set => SetProperty(ref errorMessage, value);
    }

    public bool IsBusy
    {
        get => isBusy;
        set => SetProperty(ref isBusy, value);
    }

    public ICommand SignInCommand { get; }

    public event Action? SignInSucceeded;

    public async Task InitializeAsync()
    {
        // Example: if the account store is empty, HasAnyUsersAsync returns false, so IsFirstRun
        // becomes true and the next command creates an admin instead of signing in.
        var hasUsers = await userAccountService.HasAnyUsersAsync();
        IsFirstRun = !hasUsers;
    }

    private async Task SignInAsync()
    {
        // Clears the previous message so a stale error does not remain after a retry.
        ErrorMessage = "";
        if (IsFirstRun)
        {
            await CreateFirstAdminAsync();
            return;
        }

        // Username must contain non-whitespace, but Password is only checked for emptiness, so a
        // password made of spaces is passed to the service.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(Password))
        {
            ErrorMessage = "Enter your username and password.";
            return;
        }

        IsBusy = true;
        try
        {
            var user = await userAccountService.AuthenticateAsync(Username, Password);
            // A null user means the credentials did not match; returning here still runs the
            // finally block, which resets IsBusy.
            if (user == null)
            {
                ErrorMessage = "Incorrect username or password.";
                return;
            }

            // The user is signed in before history is recorded, and RecordSignInAsync handles its
            // own errors, so SignInSucceeded is raised even if recording fails.
            currentUserService.SignIn(user);
            await RecordSignInAsync(user);
            SignInSucceeded?.Invoke();
        }
        catch (Exception ex)
        {
            // Exception details go only to the log; the user sees a generic message.
            ErrorMessage = "Something went wrong signing in. Please try again.";
            Serilog.Log.Error(ex, "LoginViewModel: sign-in failed");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task CreateFirstAdminAsync()
    {
        if (string.IsNullOrWhiteSpace(Username))
        {
            ErrorMessage = "Choose a username.";
            return;
        }
        if (string.IsNullOrEmpty(Password) || Password.Length < PasswordPolicy.MinimumLength)
        {
            ErrorMessage = $"Password must be at least {PasswordPolicy.MinimumLength} characters.";
            return;
        }
        // ConfirmPassword is compared only here, on first run; a normal sign-in ignores it.
        if (Password != ConfirmPassword)
        {
            ErrorMessage = "Passwords don't match.";
            return;
        }

        IsBusy = true;
        try
        {
            var user = await userAccountService.CreateFirstAdminAsync(Username, DisplayName, Password);
            currentUserService.SignIn(user);
            await RecordSignInAsync(user);
            SignInSucceeded?.Invoke();
        }
        catch (InvalidOperationException ex)
        {
            // The service's InvalidOperationException message is shown to the user word for word
            // and not logged, unlike other exceptions, which get a generic message and a log
            // entry.
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Something went wrong creating your admin account. Please try again.";
            Serilog.Log.Error(ex, "LoginViewModel: first-admin creation failed");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RecordSignInAsync(UserAccount user)
    {
        try
        {
            await loginHistoryRepository.RecordAsync(user.Username, user.DisplayName, "SignedIn");
        }
        catch (Exception ex)
        {
            // Recording login history should never block a valid sign-in
            Serilog.Log.Error(ex, "LoginViewModel: failed to record login history for {Username}", user.Username);
        }
    }
}
