using OblaRo.Collections;
using OblaRo.Drawing;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface to a dialog-providing model that allows the user to edit a color.
/// </summary>
public interface IEditColorViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
	/// <summary>
	/// Gets or sets the color that was chosen.
	/// </summary>
	Color? SelectedColor { get; set; }

	/// <summary>
	/// Gets all of the colors that are available to choose.
	/// </summary>
	ObservableList<Color> AllColors { get; }
}
