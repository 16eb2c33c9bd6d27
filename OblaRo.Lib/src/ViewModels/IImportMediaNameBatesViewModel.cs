using OblaRo.Collections;
using OblaRo.IO.Import;
using OblaRo.Models;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view-providing model that imports names and bates numbers for media records in the case.
/// </summary>
public interface IImportMediaNameBatesViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
	/// <summary>
	/// Gets or sets the format to use.
	/// </summary>
	ImportFormat Format { get; set; }

	/// <summary>
	/// Gets the paths to import from or export to.
	/// </summary>
	IReadOnlyArray<string> Paths { get; set; }

	/// <summary>
	/// Gets or sets the parent to have scripts parented to from import.
	/// </summary>
	IParentRecord ImportParent { get; set; }
}
