using System.Text.Json.Serialization;

namespace GARNODOR.Core.Identity;

/// <summary>A local user of the app, kept in users.json (not in the database).</summary>
public class UserAccount
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";

    /// <summary>One of <see cref="UserRoles.All"/>.</summary>
    public string Role { get; set; } = UserRoles.Rep;

    public string PasswordHash { get; set; } = "";
    public string PasswordSalt { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtLocal { get; set; } = DateTime.Now;
    public DateTime? LastLoginAtLocal { get; set; }

    [JsonIgnore]
    public bool IsAdmin => string.Equals(Role, UserRoles.Admin, StringComparison.OrdinalIgnoreCase);
}

/// <summary>The roles a user can hold: an Admin manages users and every record, a Rep their own.</summary>
public static class UserRoles
{
    public const string Admin = "Admin";
    public const string Rep = "Rep";

    public static readonly IReadOnlyList<string> All = new[] { Admin, Rep };
}
