using GARNODOR.Core.Identity;

namespace GARNODOR.Services.Identity;

public interface ICurrentUserService
{
    UserAccount? Current { get; }
    bool IsSignedIn { get; }
    bool IsAdmin { get; }
    string DisplayName { get; }
    string Username { get; }
    void SignIn(UserAccount user);
    void SignOut();
    bool CanModify(string ownerUsername);
    Task<bool> CanModifyAssignmentAsync(string assignedUsername);
    event Action? CurrentUserChanged;
}

/// <summary>
/// The signed-in account for this process (one per app, shared by every scope). Administrators
/// may change anything; other users only what they own, or what nobody owns.
/// </summary>
public sealed class CurrentUserService : ICurrentUserService
{
    private readonly IUserAccountService userAccountService;

    public CurrentUserService(IUserAccountService userAccountService)
    {
        this.userAccountService = userAccountService;
    }

    public UserAccount? Current { get; private set; }
    public bool IsSignedIn => Current is not null;
    public bool IsAdmin => Current?.IsAdmin == true;
    public string DisplayName => Current?.DisplayName ?? "";
    public string Username => Current?.Username ?? "";

    public event Action? CurrentUserChanged;

    /// <summary>
    /// Handlers run synchronously on the thread that signs in or out, before the call returns.
    /// </summary>
    public void SignIn(UserAccount user)
    {
        Current = user;
        CurrentUserChanged?.Invoke();
    }

    public void SignOut()
    {
        Current = null;
        CurrentUserChanged?.Invoke();
    }

    /// <summary>
    /// Signed out always gives false, even for unowned items. Owner names are trimmed and compared
    /// ignoring case, so " Sales1 " matches "sales1". A blank owner means anyone signed in may
    /// change the item.
    /// </summary>
    public bool CanModify(string ownerUsername)
    {
        if (Current is null) return false;
        return IsAdmin
            || string.IsNullOrWhiteSpace(ownerUsername)
            || string.Equals(ownerUsername.Trim(), Current.Username, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// As <see cref="CanModify"/>, and an assignment to an account that is no longer active is
    /// treated as unassigned, so its work isn't locked away from everyone but administrators.
    /// </summary>
    public async Task<bool> CanModifyAssignmentAsync(string assignedUsername)
    {
        if (CanModify(assignedUsername)) return true;
        // Needed because CanModify also returns false when nobody is signed in.
        if (Current is null) return false;

        // Reads every account on each call. An assignee who matches no active account, including a
        // name with no account at all, counts as unassigned.
        var users = await userAccountService.GetAllAsync();
        return !users.Any(u => u.IsActive && string.Equals(u.Username, assignedUsername.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
