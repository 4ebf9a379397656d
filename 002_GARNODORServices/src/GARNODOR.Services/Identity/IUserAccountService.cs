/*
 * User account operations: checking whether any account exists, listing and finding accounts,
 * checking a username and password, creating the first administrator or further accounts with a
 * role, updating the display name, role, active flag and optionally the password, and deleting an
 * account.
 */
using GARNODOR.Core.Identity;

namespace GARNODOR.Services.Identity;

public interface IUserAccountService
{
    Task<bool> HasAnyUsersAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<UserAccount>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<UserAccount?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<UserAccount?> AuthenticateAsync(string username, string password, CancellationToken cancellationToken = default);
    Task<UserAccount> CreateFirstAdminAsync(string username, string displayName, string password, CancellationToken cancellationToken = default);
    Task<UserAccount> CreateAsync(string username, string displayName, string role, string password, CancellationToken cancellationToken = default);
    Task UpdateAsync(int id, string displayName, string role, bool isActive, string? newPassword, CancellationToken cancellationToken = default);
    Task DeleteAsync(int id, CancellationToken cancellationToken = default);
}
