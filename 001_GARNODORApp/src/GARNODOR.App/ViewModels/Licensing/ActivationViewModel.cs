/*
 * Drives license activation for the UI. CheckExistingLicenseAsync asks the license service for its
 * status and either stores the license or, for any outcome other than NotActivated, stores the
 * error message and the service's active key. ActivateAsync runs through ActivateCommand. It
 * rejects blank input and sends the trimmed key to the service. On failure it ties the error to
 * that key; on success it stores the license, clears input and error state and raises Activated.
 */
using System.Reflection;
using System.Windows.Input;
using GARNODOR.App.Commands;
using GARNODOR.Core.Licensing;
using GARNODOR.Services.Licensing;

namespace GARNODOR.App.ViewModels.Licensing;

public class ActivationViewModel : ViewModelBase
{
    private readonly ILicenseService licenseService;

    /// <summary>
    /// Falls back to "Unknown" when there is no entry assembly or it carries no version.
    /// </summary>
    public string SoftwareVersion { get; } = $"{AppEditionInfo.ProductName} {Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "Unknown"}";

    private string licenseKeyInput = string.Empty;
    public string LicenseKeyInput
    {
        get => licenseKeyInput;
        set => SetProperty(ref licenseKeyInput, value);
    }

    private string statusMessage = string.Empty;
    public string StatusMessage
    {
        get => statusMessage;
        set => SetProperty(ref statusMessage, value);
    }

    private bool isError;
    public bool IsError
    {
        get => isError;
        set => SetProperty(ref isError, value);
    }

    private bool isBusy;
    public bool IsBusy
    {
        get => isBusy;
        set => SetProperty(ref isBusy, value);
    }

    private LicenseInfo? activeLicense;
    public LicenseInfo? ActiveLicense
    {
        get => activeLicense;
        private set => SetProperty(ref activeLicense, value);
    }

    private string? errorLicenseKey;
    public string? ErrorLicenseKey
    {
        get => errorLicenseKey;
        private set => SetProperty(ref errorLicenseKey, value);
    }

    public ICommand ActivateCommand { get; }

    public event Action? Activated;

    public ActivationViewModel(ILicenseService licenseService)
    {
        this.licenseService = licenseService;
        ActivateCommand = new AsyncRelayCommand(async _ => await ActivateAsync());
    }

    public async Task<bool> CheckExistingLicenseAsync()
    {
        var result = await licenseService.GetStatusAsync();
        if (result.Success)
        {
            ActiveLicense = result.License;
            return true;
        }

        // A NotActivated outcome returns false without setting StatusMessage, IsError or
        // ErrorLicenseKey.
        if (result.Outcome != LicenseCheckOutcome.NotActivated)
        {
            StatusMessage = result.Message;
            IsError = true;

            // Ermittle zu welchem Key der Fehler gehört, falls es einen aktiven Key gibt
            var activeKey = await licenseService.GetActiveLicenseKeyAsync();
            ErrorLicenseKey = activeKey;
        }

        return false;
    }

    private async Task ActivateAsync()
    {
        // Whitespace-only input is rejected here without calling the service or setting IsBusy.
        if (string.IsNullOrWhiteSpace(LicenseKeyInput))
        {
            StatusMessage = "Enter your license key.";
            IsError = true;
            return;
        }

        // IsBusy is reset in the finally block, so it clears both when the failure branch returns
        // and when the service call throws.
        IsBusy = true;
        try
        {
            var result = await licenseService.ActivateAsync(LicenseKeyInput.Trim());
            if (!result.Success)
            {
                StatusMessage = result.Message;
                IsError = true;
                // Records the key that was tried so the error can be tied to it; a later success
                // sets it back to null.
                ErrorLicenseKey = LicenseKeyInput.Trim();
                return;
            }

            ActiveLicense = result.License;
            StatusMessage = "";
            IsError = false;
            ErrorLicenseKey = null;
            // Input and error state are reset before Activated fires, so handlers see the cleared
            // state along with the new ActiveLicense.
            LicenseKeyInput = string.Empty;
            Activated?.Invoke();
        }
        finally
        {
            IsBusy = false;
        }
    }
}
