/*
 * Request to deactivate a license, carrying an optional reason.
 */
namespace GARNODOR.Core.Licensing;

public sealed class LicenseDeactivateRequest
{
    public string? Reason { get; set; }
}
