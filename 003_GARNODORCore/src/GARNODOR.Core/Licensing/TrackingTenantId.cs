using System.Security.Cryptography;
using System.Text;

namespace GARNODOR.Core.Licensing;

/// <summary>
/// Derives the opaque tenant segment of a relisting URL from a license key:
/// lowercase hex of the first 80 bits of SHA-256 over the UTF-8 bytes of the trimmed,
/// upper-cased key.
///
/// The segment identifies the installation as a stable pseudonym, so the license key itself
/// is not placed in the URL.
/// </summary>
public static class TrackingTenantId
{
    public static string Compute(string licenseKey)
    {
        // Keys differing only in case or surrounding spaces give the same id; null is treated as
        // empty.
        var normalized = (licenseKey ?? "").Trim().ToUpperInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        // 20 hex characters are 10 bytes, i.e. 80 bits of the 256-bit hash.
        return Convert.ToHexString(hash)[..20].ToLowerInvariant();
    }
}
