/*
 * Snapshots one user account into a read-only grid row at construction, so later changes to the
 * account don't reach it, and adds display text for status and last login.
 */
using GARNODOR.Core.Identity;

namespace GARNODOR.App.ViewModels.Identity;

public class UserAccountRowViewModel
{
    public UserAccountRowViewModel(UserAccount account)
    {
        Id = account.Id;
        Username = account.Username;
        DisplayName = account.DisplayName;
        Role = account.Role;
        IsActive = account.IsActive;
        CreatedAtLocal = account.CreatedAtLocal;
        LastLoginAtLocal = account.LastLoginAtLocal;
    }

    public int Id { get; }
    public string Username { get; }
    public string DisplayName { get; }
    public string Role { get; }
    public bool IsActive { get; }
    public DateTime CreatedAtLocal { get; }
    public DateTime? LastLoginAtLocal { get; }

    public string StatusDisplay => IsActive ? "Active" : "Inactive";

    /// <summary>
    /// An account with no recorded login shows Never instead of an empty cell.
    /// </summary>
    public string LastLoginDisplay => LastLoginAtLocal.HasValue
        ? LastLoginAtLocal.Value.ToString("g")
        : "Never";
}
