using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Models;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view-providing model that prompts the user for information about
/// how to create a new document for the current case.
/// </summary>
public interface ICreateDocumentViewModel : IDialogViewModel, IHasDisplay, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
	/// <summary>
	/// Gets or sets the records to display within this prompt.
	/// </summary>
	IReadOnlyArray<ICaseRecord> Records { get; set; }

	/// <summary>
	/// Gets or sets the caption for the media id screen.
	/// </summary>
	string MediaIdCaption { get; set; }

	/// <summary>
	/// Gets or sets the list of media ids already in the case not ready to retrieve the media record yet.
	/// </summary>
	string MediaIds { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the case has notebook records.
	/// </summary>
	bool HasNotebooks { get; set; }

	/// <summary>
	/// Gets or sets the caption indicating the number of records the user selected for the document.
	/// </summary>
	string SelectedRecordsCaption { get; set; }

	/// <summary>
	/// Gets or sets the ID of this new document.
	/// </summary>
	string NewDocumentID { get; set; }

	/// <summary>
	/// Gets or sets a value indicating if treatments should be new sub parents for the case records.
	/// </summary>
	bool AreTreatmentsNewPages { get; set; }

	/// <summary>
	/// Gets or sets a value indicating if treatments should be new standalone records
	/// outside any new sub parents for the case records.
	/// </summary>
	bool AreTreatmentsNewRecords { get; set; }

	/// <summary>
	/// Gets or sets a value indicating if treatments should be ignored or placed in the Unassigned Parent folder.
	/// </summary>
	bool AreTreatmentsIgnored { get; set; }
}
