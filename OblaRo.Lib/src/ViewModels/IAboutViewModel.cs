/*
 * Dialog view model exposing a license service; its usings follow the file-scoped namespace, so
 * Licensing and Utils resolve relative to OblaRo.ViewModels and its parent namespaces.
 */
namespace OblaRo.ViewModels;

using Licensing;
using Utils;

public interface IAboutViewModel : IDialogViewModel
{
    ILicenseService LicenseService { get; }
}
