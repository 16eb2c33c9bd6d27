namespace OblaRo.ViewModels;

/// <summary>
/// A dialog view model for prompting users for date and time input.
/// </summary>
public interface IDateTimePromptDialogViewModel : IPromptDialogViewModel
{
	/// <summary>
	/// Gets or sets the current value of the date and time.
	/// </summary>
	DateTime DateTimeValue { get; set; }
}
