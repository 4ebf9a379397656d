/*
 * Keeps user accounts in one JSON file and reads the whole store on every call. Changes go through
 * a load-modify-save cycle under a single SemaphoreSlim. The semaphore is not reentrant, so the
 * *Unlocked helpers must only be called while a public method holds it. A file that exists but
 * cannot be read or parsed produces an empty store, and that store object is remembered so any
 * attempt to save it is refused. This means an unreadable file is never replaced by an empty user
 * list. The mutating methods enforce case-insensitive unique usernames, a minimum password length,
 * and at least one active administrator.
 */
using System.Text.Json;
using GARNODOR.Core.Identity;
using GARNODOR.Core.Licensing;

namespace GARNODOR.Services.Identity;

/// <summary>
/// Production <see cref="IUserAccountService"/> backed by a small local JSON store
/// (<c>users.json</c> in the application data directory). Every method takes a lock so the
/// file is never read and written concurrently, and every successful save lands in that one
/// file via a temp-file + <c>File.Move(overwrite: true)</c> replace.
/// </summary>
public class UserAccountService : IUserAccountService
{
    /// <summary>
    /// Reads property names case-insensitively and writes indented JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private readonly string filePath;
    /// <summary>
    /// A count of 1 lets only one load or load-save sequence run at a time within this instance.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Holds the most recent store returned after a read failure. SaveUnlockedAsync compares
    /// against it by reference.
    /// </summary>
    private UserAccountStore? unreadableStore;

    public UserAccountService()
    {
        filePath = GetSettingsPath();
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
    }

    public static string GetSettingsPath()
        => Path.Combine(AppEditionInfo.DataDirectory, "users.json");

    public async Task<bool> HasAnyUsersAsync(CancellationToken cancellationToken = default)
    {
        var store = await LoadAsync(cancellationToken);
        // An unreadable file also gives false here, because the fallback store is empty.
        // CreateFirstAdminAsync would then fail when saving that store.
        return store.Users.Count > 0;
    }

    public async Task<IReadOnlyList<UserAccount>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var store = await LoadAsync(cancellationToken);
        // Returns a new list sorted case-insensitively by username.
        return store.Users.OrderBy(u => u.Username, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<UserAccount?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        var store = await LoadAsync(cancellationToken);
        return store.Users.FirstOrDefault(u => u.Id == id);
    }

    public async Task<UserAccount?> AuthenticateAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        // A blank username or an empty password is rejected before the lock is taken. The password
        // itself is never trimmed.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
        {
            return null;
        }

        await gate.WaitAsync(cancellationToken);
        try
        {
            var store = await LoadUnlockedAsync(cancellationToken);
            // Trims the input and compares case-insensitively, matching how usernames are stored
            // by BuildNewUser.
            var user = store.Users.FirstOrDefault(u => string.Equals(u.Username, username.Trim(), StringComparison.OrdinalIgnoreCase));
            // An unknown user, an inactive user and a wrong password all return null, so callers
            // cannot tell them apart.
            if (user is null || !user.IsActive)
            {
                return null;
            }
            if (!PasswordHasher.Verify(password, user.PasswordHash, user.PasswordSalt))
            {
                return null;
            }

            // Every successful sign-in rewrites the file. If the save throws, the exception
            // propagates and no user is returned.
            user.LastLoginAtLocal = DateTime.Now;
            await SaveUnlockedAsync(store, cancellationToken);
            return user;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<UserAccount> CreateFirstAdminAsync(string username, string displayName, string password, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            var store = await LoadUnlockedAsync(cancellationToken);
            // Allowed only on an empty store. This check comes before the password check, so an
            // existing account is reported first.
            if (store.Users.Count > 0)
            {
                throw new InvalidOperationException("An account already exists -- use the Users page to add more.");
            }
            EnsurePasswordLength(password);

            var user = BuildNewUser(store, username, displayName, "Admin", password);
            store.Users.Add(user);
            await SaveUnlockedAsync(store, cancellationToken);
            return user;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<UserAccount> CreateAsync(string username, string displayName, string role, string password, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            var store = await LoadUnlockedAsync(cancellationToken);
            // The username is validated before the password, so a taken name is reported even when
            // the password is also too short.
            EnsureUsernameAvailable(store, username);
            EnsurePasswordLength(password);

            var user = BuildNewUser(store, username, displayName, role, password);
            store.Users.Add(user);
            await SaveUnlockedAsync(store, cancellationToken);
            return user;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task UpdateAsync(int id, string displayName, string role, bool isActive, string? newPassword, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            var store = await LoadUnlockedAsync(cancellationToken);
            var user = store.Users.FirstOrDefault(u => u.Id == id) ?? throw new InvalidOperationException("User not found.");

            // The last-admin guard runs only when the change removes active-admin status. For
            // example, deactivating an admin, or moving one to another role, is checked. The
            // current state comes from IsAdmin, and the new state from a case-insensitive match of
            // role against "Admin".
            bool wasActiveAdmin = user.IsActive && user.IsAdmin;
            bool willBeActiveAdmin = isActive && string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase);
            if (wasActiveAdmin && !willBeActiveAdmin)
            {
                EnsureNotLastActiveAdmin(store, id);
            }

            // A blank display name falls back to the username.
            user.DisplayName = string.IsNullOrWhiteSpace(displayName) ? user.Username : displayName.Trim();
            user.Role = role;
            user.IsActive = isActive;
            // A null or empty newPassword keeps the current hash and salt. Any other value must
            // meet the length rule.
            if (!string.IsNullOrEmpty(newPassword))
            {
                EnsurePasswordLength(newPassword);
                (user.PasswordHash, user.PasswordSalt) = PasswordHasher.HashPassword(newPassword);
            }

            await SaveUnlockedAsync(store, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            var store = await LoadUnlockedAsync(cancellationToken);
            var user = store.Users.FirstOrDefault(u => u.Id == id) ?? throw new InvalidOperationException("User not found.");
            // Deleting an inactive admin or a non-admin skips the guard.
            if (user.IsActive && user.IsAdmin)
            {
                EnsureNotLastActiveAdmin(store, id);
            }

            store.Users.Remove(user);
            await SaveUnlockedAsync(store, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    private static void EnsureNotLastActiveAdmin(UserAccountStore store, int excludingId)
    {
        // For example, with two active admins, deleting one succeeds because the other still
        // counts. With only one, it throws.
        bool othersExist = store.Users.Any(u => u.Id != excludingId && u.IsActive && u.IsAdmin);
        if (!othersExist)
        {
            throw new InvalidOperationException($"This is the last active Administrator account -- {AppEditionInfo.ProductName} must always have at least one, so it can't be deactivated, demoted, or deleted. Promote another user to Administrator first.");
        }
    }

    private static void EnsureUsernameAvailable(UserAccountStore store, string username)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            throw new InvalidOperationException("Username is required.");
        }
        // "Alice " and "alice" count as the same name because the input is trimmed and compared
        // case-insensitively.
        if (store.Users.Any(u => string.Equals(u.Username, username.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException($"The username \"{username.Trim()}\" is already taken.");
        }
    }

    private static void EnsurePasswordLength(string? password)
    {
        // Null, empty, or shorter than PasswordPolicy.MinimumLength all fail.
        if (string.IsNullOrEmpty(password) || password.Length < PasswordPolicy.MinimumLength)
        {
            throw new InvalidOperationException($"Password must be at least {PasswordPolicy.MinimumLength} characters.");
        }
    }

    private static UserAccount BuildNewUser(UserAccountStore store, string username, string? displayName, string role, string password)
    {
        // Repeats the username check because CreateFirstAdminAsync does not call
        // EnsureUsernameAvailable.
        if (string.IsNullOrWhiteSpace(username))
        {
            throw new InvalidOperationException("Username is required.");
        }

        // If hashing throws, NextId is left unchanged. The id is taken from NextId and the counter
        // is advanced only after the user object is built.
        var (hash, salt) = PasswordHasher.HashPassword(password);
        var user = new UserAccount
        {
            Id = store.NextId,
            Username = username.Trim(),
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? username.Trim() : displayName.Trim(),
            Role = role,
            PasswordHash = hash,
            PasswordSalt = salt,
            IsActive = true,
            CreatedAtLocal = DateTime.Now,
        };
        store.NextId++;
        return user;
    }

    /// <summary>
    /// Read-only callers use this wrapper. The mutating methods call LoadUnlockedAsync directly
    /// while already holding the gate.
    /// </summary>
    private async Task<UserAccountStore> LoadAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            return await LoadUnlockedAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<UserAccountStore> LoadUnlockedAsync(CancellationToken cancellationToken)
    {
        // A missing file is a normal empty store, not marked unreadable, so the first save creates
        // users.json.
        if (!File.Exists(filePath))
        {
            return new UserAccountStore();
        }

        try
        {
            await using var stream = File.OpenRead(filePath);
            var store = await JsonSerializer.DeserializeAsync<UserAccountStore>(stream, JsonOptions, cancellationToken);
            // A file holding the JSON literal null deserialises to null and also yields a fresh
            // empty store that can be saved.
            return store ?? new UserAccountStore();
        }
        catch (JsonException)
        {
            // Corruption falls back to an empty store rather than crashing.
            return unreadableStore = new UserAccountStore();
        }
        catch (IOException)
        {
            // An IOException, such as the file being locked, is treated the same as corrupt JSON.
            return unreadableStore = new UserAccountStore();
        }
    }

    private async Task SaveUnlockedAsync(UserAccountStore store, CancellationToken cancellationToken)
    {
        // Refuses to save only the exact object produced by a read failure. A store from a later
        // successful load saves normally.
        if (ReferenceEquals(store, unreadableStore))
        {
            throw new InvalidOperationException("The users file could not be read, so changes were not saved.");
        }
        // users.json is replaced only after serialisation completes. If it throws, the previous
        // file stays in place.
        var temporaryFile = filePath + ".tmp";
        await using (var stream = new FileStream(temporaryFile, FileMode.Create, FileAccess.Write, FileShare.None, 8192, useAsync: true))
        {
            await JsonSerializer.SerializeAsync(stream, store, JsonOptions, cancellationToken);
        }
        File.Move(temporaryFile, filePath, overwrite: true);
    }
}
