using OblaRo.Collections;
using OblaRo.IO.Export;
using OblaRo.Models;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view-providing model that exports media records.
/// </summary>
public interface IExportViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
	/// <summary>
	/// Gets or sets the desired export format.
	/// </summary>
	ExportFormat Format { get; set; }

	/// <summary>
	/// Gets or sets the records requesting export.
	/// </summary>
	IReadOnlyArray<ICaseRecord> Records { get; set; }

	/// <summary>
	/// Gets the export output folder path.
	/// </summary>
	string OutputFolderPath { get; }
}
