using OblaRo.Collections;
using OblaRo.IO.Import;
using OblaRo.Models;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view-providing model that imports scripts to the case.
/// </summary>
public interface IImportScriptsViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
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

	/// <summary>
	/// Gets or sets the original list id.
	/// </summary>
	string OriginalListID { get; set; }

	/// <summary>
	/// Gets or sets the new list id.
	/// </summary>
	string NewListID { get; set; }

	/// <summary>
	/// Gets or sets the new list name.
	/// </summary>
	string NewListName { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether We should apply a blanket list change.
	/// </summary>
	bool ApplyToAllExistingIDs { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether a new list should be created.
	/// </summary>
	bool CreateNewList { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether existing records should be updated by the import.
	/// BackupBeforeUpdating, declared next, refers to this updating, so the two flags are meant to
	/// be read together.
	/// </summary>
	bool UpdateExistingRecords { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether a backup should be made before updating.
	/// </summary>
	bool BackupBeforeUpdating { get; set; }
}
