using GARNODOR.Core.Settings;

namespace GARNODOR.Services.Settings;

/// <summary>
/// Loads and updates the single per-install <see cref="UserPreferences"/> row.
/// </summary>
public interface IUserPreferencesService
{
    /// <summary>Returns the single preferences row.</summary>
    Task<UserPreferences> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>Persists the supplied preferences.</summary>
    Task SaveAsync(UserPreferences preferences, CancellationToken cancellationToken = default);
}
