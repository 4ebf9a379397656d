using GARNODOR.Core.Marketing;

namespace GARNODOR.Services.Marketing.Email;

/// <summary>Whether a stored address looks complete enough to send to.</summary>
public static class EmailAddressValidator
{
    /// <summary>True when the trimmed value is exactly one valid address (see <see cref="EmailAddressList"/>).</summary>
    public static bool IsPlausible(string? email)
    {
        var trimmed = (email ?? "").Trim();
        return EmailAddressList.Parse(trimmed).Emails is [var only]
               && string.Equals(only, trimmed, StringComparison.OrdinalIgnoreCase);
    }
}
