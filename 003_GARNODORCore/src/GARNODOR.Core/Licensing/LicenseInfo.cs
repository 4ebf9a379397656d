namespace GARNODOR.Core.Licensing;

/// <summary>The licence the server issued to this machine, as cached and shown to the user.</summary>
public sealed class LicenseInfo
{
    public string CustomerName { get; set; } = "";
    public string CustomerEmail { get; set; } = "";
    public string Edition { get; set; } = "";
    public int? LicensedMajorVersion { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
}
