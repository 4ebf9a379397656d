/*
 * Returned when a license is issued: its key and the license information.
 */
namespace GARNODOR.Core.Licensing;

public sealed class LicenseIssueResponse
{
    public string LicenseKey { get; set; } = "";
    public LicenseInfo License { get; set; } = new();
}
