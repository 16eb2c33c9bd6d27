/*
 * Dialog view model that collects a license ID and an activation password and, when both are
 * given, resolves them to a wallet ID through the store client. Validation accepts two blank
 * fields, setting the activation parameters to default and leaving WalletId as it was. It rejects
 * exactly one blank field. Otherwise it builds SoloOnline activation parameters and asks
 * GetWalletId for the wallet. Any exception in that path shows a single "no license found" warning
 * and keeps the dialog open. Callers read WalletId and LicenseActivationParams after the dialog is
 * confirmed.
 */
using OblaRo.Licensing;
using OblaRo.Services;
using ICaseContext = OblaRo.Services.ICaseContext;
namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Modal dialog that accepts license credentials (ID + password) used to
/// look up the wallet of a license.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IAutoSyncCreditLicenseViewModel) })]
public class AutoSyncCreditLicenseViewModel : CaseScopedDialogViewModel, IAutoSyncCreditLicenseViewModel
{
    #region Initialization

    public AutoSyncCreditLicenseViewModel(
        ICaseContext caseContext,
        IStoreClient apiClient,
        IViewModelContext viewModelContext)
        : base(caseContext, viewModelContext)
    {
        DisplayName = "Enter License Credentials";
        YesOkCaption = "OK";

        StoreClient = apiClient;
    }

    protected override async Task<bool> ValidateYesResult()
    {
        if (!await base.ValidateYesResult())
            return false;

        try
        {
            // Both fields blank — allow passthrough for already-active licenses
            if (string.IsNullOrWhiteSpace(LicenseId) && string.IsNullOrWhiteSpace(ActivationPassword))
            {
                // Setting the parameters to default tells the caller that no credentials were
                // entered, and the currently active license should be used.
                LicenseActivationParams = default;
                return true;
            }

            // If only one field is blank, error
            if (string.IsNullOrWhiteSpace(LicenseId) || string.IsNullOrWhiteSpace(ActivationPassword))
            {
                await NavigationService.ShowWarningDialog("Please enter a license ID and activation password, or leave both blank to use the currently activated license.");
                return false;
            }

            // Only the license ID and password are filled in, and every other slot is passed as
            // null.
            LicenseActivationParams = new(
                LicenseActivationMethod.SoloOnline,
                null,
                LicenseId,
                ActivationPassword,
                null,
                null,
                null);

            // If this call throws, the catch below handles it, and LicenseActivationParams keeps
            // the values that were tried.
            var walletId = await StoreClient.GetWalletId(LicenseActivationParams);
            WalletId = walletId;
            return true;
        }
        catch(Exception)
        {
            // The catch covers the whole try block, so any exception there, whatever its cause,
            // produces this same message.
            await NavigationService.ShowWarningDialog("No license was found matching these credentials.");
            return false;
        }
    }

    #endregion

    #region Private Properties 

    private IStoreClient StoreClient { get; }

    #endregion

    #region Public Properties

    //// LicenseId
    private string _licenseId = string.Empty;
    public string LicenseId
    {
        get { return _licenseId; }
        set { Notifier.SetProperty(ref _licenseId, value, nameof(LicenseId)); }
    }

    //// ActivationPassword
    private string _activationPassword = string.Empty;
    public string ActivationPassword
    {
        get { return _activationPassword; }
        set { Notifier.SetProperty(ref _activationPassword, value, nameof(ActivationPassword)); }
    }

    /// <summary>
    /// The resolved wallet ID (empty if user left both blank).
    /// </summary>
    public string WalletId { get; private set; } = string.Empty;

    /// <summary>
    /// The license activation parameters used to resolve the wallet.
    /// </summary>
    public LicenseActivationParameters LicenseActivationParams { get; private set; } = default;

    #endregion
}
