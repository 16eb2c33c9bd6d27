namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view-providing model that prompts the user with options related to
/// exporting or importing settings.
/// </summary>
public interface IImportExportSettingsViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
	/// <summary>
	/// Gets or sets a value indicating whether the user wants to include preferences.
	/// </summary>
	bool IncludePreferences { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the user wants to include media paths.
	/// </summary>
	bool IncludeCasePaths { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the user wants to include highlighters.
	/// </summary>
	bool IncludeCaseHighlighters { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether preferences can be imported.
	/// </summary>
	bool CanIncludePreferences { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether media paths can be imported.
	/// </summary>
	bool CanIncludeCasePaths { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether highlighters can be imported.
	/// </summary>
	bool CanIncludeCaseHighlighters { get; set; }

	/// <summary>
	/// Gets or sets the prompt to display.
	/// </summary>
	string Prompt { get; set; }
}
