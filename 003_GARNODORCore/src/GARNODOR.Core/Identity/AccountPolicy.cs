namespace GARNODOR.Core.Identity;

/// <summary>
/// Password strength policy applied at creation and reset (PRD §23.2).
/// </summary>
public static class PasswordPolicy
{
    /// <summary>v1.0 minimum password length.</summary>
    public const int MinimumLength = 8;
}
