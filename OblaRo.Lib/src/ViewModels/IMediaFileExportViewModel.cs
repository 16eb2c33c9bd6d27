using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view-providing model that exports media records.
/// </summary>
public interface IMediaFileExportViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
	/// <summary>
	/// Gets the media records that requested the media export.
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
