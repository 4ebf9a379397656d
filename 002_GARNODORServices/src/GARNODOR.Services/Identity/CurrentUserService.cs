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
