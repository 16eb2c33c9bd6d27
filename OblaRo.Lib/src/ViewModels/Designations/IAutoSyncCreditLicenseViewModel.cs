/*
 * Dialog model that exposes a read-only wallet identifier and the license activation parameters.
 */
using OblaRo.Licensing;

namespace OblaRo.ViewModels.Designations;

public interface IAutoSyncCreditLicenseViewModel : IDialogViewModel
{
    string WalletId { get; }

    LicenseActivationParameters LicenseActivationParams { get; }
}
