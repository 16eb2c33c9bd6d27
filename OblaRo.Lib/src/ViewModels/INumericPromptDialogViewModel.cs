namespace OblaRo.ViewModels;

/// <summary>
/// A dialog view model for prompting users for numeric input.
/// </summary>
public interface INumericPromptDialogViewModel : IPromptDialogViewModel
{
	/// <summary>
	/// Gets or sets the number of allowed decimal places.
	/// </summary>
	int AllowedDecimalPlaces { get; set; }

	/// <summary>
	/// Gets or sets the maximum allowed value.
	/// </summary>
	decimal Maximum { get; set; }

	/// <summary>
	/// Gets or sets the minimum allowed value.
	/// </summary>
	decimal Minimum { get; set; }

	/// <summary>
	/// Gets or sets the current numerice value of the content,
	/// which will be constrained by the Minimum and Maximum values.
	/// </summary>
	decimal NumericValue { get; set; }
}
