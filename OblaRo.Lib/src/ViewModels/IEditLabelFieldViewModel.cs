using OblaRo.Models;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface to a dialog-providing model that allows the user to edit a label field.
/// </summary>
public interface IEditLabelFieldViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
	/// <summary>
	/// Gets or sets the field to edit.
	/// </summary>
	LabelField Field { get; set; }
}
