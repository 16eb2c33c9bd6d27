namespace OblaRo.ViewModels;

/// <summary>
/// A dialog view model for prompting users for input.
/// </summary>
public interface IPromptDialogViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
	/// <summary>
	/// Gets or sets the prompt to display.
	/// </summary>
	string Prompt { get; set; }

	/// <summary>
	/// Gets or sets a caption to display next to (after) the fields for the value.
	/// </summary>
	string FieldCaptionAfter { get; set; }

	/// <summary>
	/// Gets or sets the current value of the text.
	/// </summary>
	string Value { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the Yes (positive) button is available.
	/// </summary>
	bool IsYesOptionVisible { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the No (negative) button is available.
	/// </summary>
	bool IsNoOptionVisible { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the Cancel (neutral) button is available.
	/// </summary>
	bool IsCancelOptionVisible { get; set; }
}
