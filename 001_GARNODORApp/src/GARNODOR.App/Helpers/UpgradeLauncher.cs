using System.Windows;
using GARNODOR.Core.Licensing;

namespace GARNODOR.App.Helpers;

/// <summary>
/// Opens the store's upgrade page in the browser, with this install's licence key on the clipboard so
/// it can be pasted into the page's License key box.
/// </summary>
public static class UpgradeLauncher
{
    private static string UpgradePageUrl => LicenseServerConfig.BaseUrl + "/upgrade";

    /// <summary>
    /// Copies <paramref name="licenseKey"/> (when there is one) and opens the upgrade page. Returns false,
    /// with <paramref name="errorMessage"/> saying why, when the page could not be opened.
    /// </summary>
    public static bool TryOpen(string? licenseKey, out bool keyCopied, out string errorMessage)
    {
        keyCopied = false;
        if (!string.IsNullOrWhiteSpace(licenseKey))
        {
            try
            {
                Clipboard.SetText(licenseKey.Trim());
                keyCopied = true;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "UpgradeLauncher: could not copy the license key to the clipboard");
            }
        }

        return ExternalLinkLauncher.TryOpenWebsite(UpgradePageUrl, out errorMessage);
    }
}
