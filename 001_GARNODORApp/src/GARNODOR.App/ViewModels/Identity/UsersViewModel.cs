/*
 * Drives the user-administration page: all accounts are loaded into Users and paged in memory,
 * while the login trail is fetched from the repository one page at a time. Add, edit and delete
 * each open a dialog, call the account service, then rerun LoadAsync, which also resets the trail
 * to page 1. The paging commands and the page and size setters all go through
 * ApplyLoginHistoryPageAsync, which stores the page the repository returns and refreshes the
 * paging buttons.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using GARNODOR.App.Commands;
using GARNODOR.App.Services;
using GARNODOR.App.Views.Identity;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Identity;
using GARNODOR.Data.Repositories;
using GARNODOR.Services.Identity;

namespace GARNODOR.App.ViewModels.Identity;

/// <summary>
/// Backs the Users page. The signed-in account's own row shows, but deleting it is
/// refused with a warning, since signing the current admin out the moment they delete
/// their own account is never what anyone actually wants.
/// </summary>
public class UsersViewModel : AsyncOperationViewModel
{
    /// <summary>
    /// The allowed login-trail page sizes; the first entry is both the starting size and the
    /// fallback for any value not in the list.
    /// </summary>
    private static readonly int[] LoginHistoryPageSizeChoices = new[] { 25, 50, 100, 250 };

    private readonly IUserAccountService userAccountService;
    private readonly ICurrentUserService currentUserService;
    private readonly ILoginHistoryRepository loginHistoryRepository;
    private readonly IApplicationDialogService dialogs;
    private UserAccountRowViewModel? selectedUser;

    // server-side pagination for the login-trail table - one page of entries per
    // query rather than the whole history in memory. Page size is always one of
    // the fixed choices, so this always renders real pages.
    private int loginHistoryPage = 1;
    private int loginHistoryPageSize = LoginHistoryPageSizeChoices[0];
    private int loginHistoryTotalCount;
    /// <summary>
    /// Starts at 1 so the Next and Last commands stay disabled until the first load reports the
    /// real count.
    /// </summary>
    private int loginHistoryTotalPages = 1;
    /// <summary>
    /// Created on first read of UsersPage, over the same Users collection that LoadAsync clears and
    /// refills.
    /// </summary>
    private PagedCollection<UserAccountRowViewModel>? usersPage;

    public UsersViewModel(
        IUserAccountService userAccountService,
        ICurrentUserService currentUserService,
        ILoginHistoryRepository loginHistoryRepository,
        IApplicationDialogService dialogs) : base(dialogs)
    {
        this.userAccountService = userAccountService;
        this.currentUserService = currentUserService;
        this.loginHistoryRepository = loginHistoryRepository;
        this.dialogs = dialogs;

        RefreshCommand = new AsyncRelayCommand(async _ => await LoadAsync());
        AddUserCommand = new AsyncRelayCommand(async _ => await AddUserAsync());
        // Edit and delete act on the row passed as the command parameter, falling back to
        // SelectedUser when none is given.
        EditUserCommand = new AsyncRelayCommand(async parameter => await EditUserAsync(parameter as UserAccountRowViewModel ?? SelectedUser));
        DeleteUserCommand = new AsyncRelayCommand(async parameter => await DeleteUserAsync(parameter as UserAccountRowViewModel ?? SelectedUser));
        // These CanExecute checks read LoginHistoryPage and LoginHistoryTotalPages, which is why
        // ApplyLoginHistoryPageAsync re-raises them after each load.
        FirstLoginHistoryPageCommand = new AsyncRelayCommand(async _ => await GoToLoginHistoryPageAsync(1), _ => LoginHistoryPage > 1);
        PreviousLoginHistoryPageCommand = new AsyncRelayCommand(async _ => await GoToLoginHistoryPageAsync(LoginHistoryPage - 1), _ => LoginHistoryPage > 1);
        NextLoginHistoryPageCommand = new AsyncRelayCommand(async _ => await GoToLoginHistoryPageAsync(LoginHistoryPage + 1), _ => LoginHistoryPage < LoginHistoryTotalPages);
        LastLoginHistoryPageCommand = new AsyncRelayCommand(async _ => await GoToLoginHistoryPageAsync(LoginHistoryTotalPages), _ => LoginHistoryPage < LoginHistoryTotalPages);
    }

    public ObservableCollection<UserAccountRowViewModel> Users { get; } = new();

    public PagedCollection<UserAccountRowViewModel> UsersPage =>
        usersPage ??= new PagedCollection<UserAccountRowViewModel>(Users, 10);

    /// <summary>
    /// server-side-paginated rather than a PagedCollection like the users above - the
    /// login trail is only ever displayed 25/50/100/250 at a time, and the underlying
    /// table grows with every sign-in, so the full history is never kept resident here.
    /// </summary>
    public ObservableCollection<LoginHistoryRowViewModel> LoginHistory { get; } = new();

    public ObservableCollection<int> LoginHistoryPageSizeOptions { get; } = new(LoginHistoryPageSizeChoices);

    public UserAccountRowViewModel? SelectedUser
    {
        get => selectedUser;
        set => SetProperty(ref selectedUser, value);
    }

    public ICommand RefreshCommand { get; }
    public ICommand AddUserCommand { get; }
    public ICommand EditUserCommand { get; }
    public ICommand DeleteUserCommand { get; }
    public ICommand FirstLoginHistoryPageCommand { get; }
    public ICommand PreviousLoginHistoryPageCommand { get; }
    public ICommand NextLoginHistoryPageCommand { get; }
    public ICommand LastLoginHistoryPageCommand { get; }

    /// <summary>
    /// 1-indexed.
    /// </summary>
    public int LoginHistoryPage
    {
        get => loginHistoryPage;
        // The value is never stored here: a load starts without being awaited, and the field later
        // takes whatever page number the repository returns.
        set => _ = GoToLoginHistoryPageAsync(value);
    }

    public int LoginHistoryPageSize
    {
        get => loginHistoryPageSize;
        set
        {
            // A size outside the fixed list, such as 30, becomes 25.
            var safePageSize = Array.IndexOf(LoginHistoryPageSizeChoices, value) >= 0
                ? value
                : LoginHistoryPageSizeChoices[0];
            // An unchanged size returns without reloading; a new size restarts at page 1, because
            // the old page number points at a different slice under the new size.
            if (!SetProperty(ref loginHistoryPageSize, safePageSize)) return;
            _ = GoToLoginHistoryPageAsync(1);
        }
    }

    public int LoginHistoryTotalPages => loginHistoryTotalPages;

    public string LoginHistoryPageRangeDisplay
    {
        get
        {
            // Without this check an empty trail would read Showing 1-0 of 0.
            if (loginHistoryTotalCount == 0) return "No sign-ins recorded yet";
            // For page 3 at size 25 with 60 entries, start is 2 * 25 + 1 = 51 and end is min(75,
            // 60) = 60, giving Showing 51-60 of 60.
            var startItem = (loginHistoryPage - 1) * loginHistoryPageSize + 1;
            var endItem = Math.Min(loginHistoryPage * loginHistoryPageSize, loginHistoryTotalCount);
            return $"Showing {startItem:N0}-{endItem:N0} of {loginHistoryTotalCount:N0}";
        }
    }

    public Task LoadAsync() => ExecuteBusyAsync("Loading users...", async cancellationToken =>
    {
        // Users is cleared only after the fetch returns, so a failed fetch leaves the previous
        // rows in place.
        var accounts = await userAccountService.GetAllAsync(cancellationToken);
        Users.Clear();
        foreach (var account in accounts)
        {
            Users.Add(new UserAccountRowViewModel(account));
        }

        // Calls the apply step directly rather than GoToLoginHistoryPageAsync, so both loads share
        // this one busy operation and its cancellation token.
        await ApplyLoginHistoryPageAsync(1, cancellationToken);
    });

    private async Task ApplyLoginHistoryPageAsync(int requestedPage, CancellationToken cancellationToken)
    {
        // Page numbers below 1 are sent as 1; the page size comes from the validated
        // LoginHistoryPageSize.
        var page = await loginHistoryRepository.GetPagedAsync(Math.Max(1, requestedPage), LoginHistoryPageSize, cancellationToken);
        LoginHistory.Clear();
        foreach (var entry in page.Items)
        {
            LoginHistory.Add(new LoginHistoryRowViewModel(entry));
        }

        // The fields take the returned page number, count and page total rather than the requested
        // page, so the display follows what was actually loaded.
        loginHistoryPage = page.PageNumber;
        loginHistoryTotalCount = page.TotalCount;
        loginHistoryTotalPages = page.TotalPages;

        // The page setter raises nothing itself, so these notifications and the CanExecute refresh
        // below are what update the bound labels and the four paging buttons.
        OnPropertyChanged(nameof(LoginHistoryPage));
        OnPropertyChanged(nameof(LoginHistoryTotalPages));
        OnPropertyChanged(nameof(LoginHistoryPageRangeDisplay));

        (FirstLoginHistoryPageCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (PreviousLoginHistoryPageCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (NextLoginHistoryPageCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (LastLoginHistoryPageCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    private Task GoToLoginHistoryPageAsync(int requestedPage) =>
        ExecuteBusyAsync("Loading login history...", cancellationToken => ApplyLoginHistoryPageAsync(requestedPage, cancellationToken));

    private async Task AddUserAsync()
    {
        // Passing null opens the editor for a new account; a cancelled or closed dialog leaves
        // everything unchanged.
        var editor = new UserEditorWindow(null) { Owner = System.Windows.Application.Current.MainWindow };
        if (editor.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Only InvalidOperationException from creating or reloading becomes a warning; other
            // exceptions propagate to the command.
            await userAccountService.CreateAsync(editor.Username, editor.DisplayNameValue, editor.Role, editor.Password);
            await LoadAsync();
        }
        catch (InvalidOperationException ex)
        {
            await dialogs.ShowWarningAsync("Add User", ex.Message);
        }
    }

    private async Task EditUserAsync(UserAccountRowViewModel? row)
    {
        if (row == null) return;

        // The editor is seeded from a fresh read rather than the row's snapshot; a null result
        // means the account is gone, so the list reloads and no dialog opens.
        var current = await userAccountService.GetByIdAsync(row.Id);
        if (current == null)
        {
            await LoadAsync();
            return;
        }

        var editor = new UserEditorWindow(current) { Owner = System.Windows.Application.Current.MainWindow };
        if (editor.ShowDialog() != true)
        {
            return;
        }

        try
        {
            await userAccountService.UpdateAsync(
                current.Id,
                editor.DisplayNameValue,
                editor.Role,
                editor.IsAccountActive,
                string.IsNullOrEmpty(editor.Password) ? null : editor.Password);
            await LoadAsync();

            // an admin can edit their own account row - re-read and refresh the session cache
            // so the rest of the app sees their new role/display name right away, not on next login
            if (currentUserService.Current?.Id == current.Id)
            {
                // The session gets the re-read stored account, not the editor's values.
                var refreshed = await userAccountService.GetByIdAsync(current.Id);
                if (refreshed != null)
                {
                    currentUserService.SignIn(refreshed);
                }
            }
        }
        catch (InvalidOperationException ex)
        {
            await dialogs.ShowWarningAsync("Edit User", ex.Message);
        }
    }

    private async Task DeleteUserAsync(UserAccountRowViewModel? row)
    {
        if (row == null) return;
        // This check runs before the confirmation prompt; with nobody signed in, the null id
        // matches no row and deletion goes on to the prompt.
        if (row.Id == currentUserService.Current?.Id)
        {
            await dialogs.ShowWarningAsync("Delete User", "You can't delete the account you're currently signed in as.");
            return;
        }

        var confirmed = await dialogs.ConfirmAsync("Delete User",
            $"Permanently delete \"{row.DisplayName}\" ({row.Username})? This can't be undone.");
        if (!confirmed) return;

        try
        {
            await userAccountService.DeleteAsync(row.Id);
            await LoadAsync();
        }
        catch (InvalidOperationException ex)
        {
            await dialogs.ShowWarningAsync("Delete User", ex.Message);
        }
    }
}
