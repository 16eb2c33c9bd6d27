using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface to a dialog-providing model that allows the user to edit a record.
/// </summary>
public interface IEditRecordViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
	/// <summary>
	/// Gets or sets an optional caption to display during editing.
	/// </summary>
	string Prompt { get; set; }

	/// <summary>
	/// Gets or sets the record being edited.
	/// </summary>
	ICaseRecord Record { get; set; }

	/// <summary>
	/// Gets a value indicating whether the record ID field is visible.
	/// </summary>
	bool IsIdVisible { get; }

	/// <summary>
	/// Gets a value indicating whether the record Name field is visible.
	/// </summary>
	bool IsNameVisible { get; }

	/// <summary>
	/// Gets a value indicating whether the Bates number field is visible.
	/// </summary>
	bool IsBatesNumberVisible { get; }

	/// <summary>
	/// Gets or sets a value indicating whether to ignore any name conflicts.
	/// </summary>
	bool IsNameConflictAllowed { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the record requires a name.
	/// </summary>
	bool IsNameRequired { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the current value of the name field will be a name conflict
	/// if applied to the record.
	/// </summary>
	bool HasConflictWithName { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the current value of the ID field will be an ID conflict
	/// if applied to the record.
	/// </summary>
	bool HasConflictWithID { get; set; }

	/// <summary>
	/// Gets or sets an array of names that are disallowed to check against and alert the user to a potential name conflict.
	/// </summary>
	IReadOnlyArray<string> DisallowedNames { get; set; }

	/// <summary>
	/// Gets or sets an array of IDs that are disallowed to check against and alert the user to a potential ID conflict.
	/// </summary>
	IReadOnlyArray<string> DisallowedIds { get; set; }
}
