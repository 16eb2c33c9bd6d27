namespace OblaRo.ViewModels;

/// <summary>
/// The licence activation dialog: the way of activating (online, offline codes, key or licence
/// file), the values each way needs, and the result of the last attempt.
/// </summary>
public interface ILicenseActivationViewModel : IDialogViewModel
{
    Task ManageLicenses();

    Task BrowseToFile();

    Task ActivateLicense();

    Task ActivateEmergencyLicense();

    void ShowStatusDetails();

    Task ShowProxySettings();

    bool CanActivate { get; }

    bool IsActivated { get; }

    bool IsActivating { get; set; }

    bool? ResultSuccess { get; set; }

    string? ResultMessage { get; set; }

    bool ResultHasDetails { get; set; }

    bool ActivateOnline { get; set; }

    bool ActivateUsingOfflineCodes { get; set; }

    bool ActivateUsingKey { get; set; }

    bool ActivateUsingFile { get; set; }

    string? LicenseKey { get; set; }

    string? Name { get; set; }

    string? Password { get; set; }

    string? LicenseFilePath { get; set; }

    string? OfflineRequestCode { get; set; }

    string? OfflineRequestCode2 { get; set; }

    string? OfflineResponseCode { get; set; }

    string? OfflineResponseCode2 { get; set; }

    bool CanManageLicense { get; }
}
