using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view-providing model that configures an export of the case records' images.
/// </summary>
public interface IImageExportViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
	/// <summary>
	/// Gets the media records that requested the image export.
	/// </summary>
	Task<IReadOnlyArray<IMediaRecord>> GetRecordsToExport();

	/// <summary>
	/// Gets or sets the records requesting export.
	/// </summary>
	IReadOnlyArray<ICaseRecord> Records { get; set; }

	/// <summary>
	/// Gets the export output folder path.
	/// </summary>
	string OutputFolderPath { get; }
}
