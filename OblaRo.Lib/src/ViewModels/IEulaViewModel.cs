namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view-providing model that displays a EULA.
/// </summary>
public interface IEulaViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
	/// <summary>
	/// Gets or sets the local or remote URI to the EULA.
	/// </summary>
	Uri EulaUri { get; set; }

	/// <summary>
	/// Gets a value indicating whether the user peresented the terms has responded.
	/// </summary>
	bool HasResponded { get; }

	/// <summary>
	/// Gets or sets a value indicating whether the user peresented the terms agrees to the terms.
	/// </summary>
	bool Agrees { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the user peresented the terms does not agree to the terms.
	/// </summary>
	bool DoesNotAgree { get; set; }
}
