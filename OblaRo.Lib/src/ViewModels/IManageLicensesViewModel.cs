using OblaRo.Collections;
using OblaRo.Licensing;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view-providing model that manages the active licenses.
/// </summary>
public interface IManageLicensesViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
	/// <summary>
	/// Gets or sets the language-specific (and format-agnostic) list of active licenses.
	/// </summary>
	IReadOnlyArray<LicenseActivation> ActiveLicenses { get; set; }

	/// <summary>
	/// Gets or sets the activation context (seats, remote session time) for an online activation.
	/// </summary>
	ILicenseActivationParameters ActivationParameters { get; set; }

	/// <summary>
	/// Deactivates the given license.
	/// </summary>
	/// <param name="license">The license to remove from the local and remote database (if online).</param>
	Task DeactivateLicense(LicenseActivation license);
}
