using GARNODOR.Core.Licensing;

namespace GARNODOR.Services.Licensing;

/// <summary>
/// License status, activation and release for this computer. Refusals and an unreachable server
/// come back as failed results.
/// </summary>
public interface ILicenseService
{
    Task<LicenseCheckResult> GetStatusAsync(CancellationToken cancellationToken = default);
    Task<LicenseCheckResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default);
    Task<LicenseCheckResult> ReleaseThisComputerAsync(CancellationToken cancellationToken = default);
    Task<string> GetActiveLicenseKeyAsync(CancellationToken cancellationToken = default);

    /// <summary>Loads the cached license snapshot.</summary>
    Task<LicenseInfo?> GetCachedLicenseAsync(CancellationToken cancellationToken = default);

    /// <summary>Returns the machine id, creating it if it does not exist yet.</summary>
    string GetOrCreateMachineId();
}
