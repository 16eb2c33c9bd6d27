namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view-providing model that prompts the user for information about
/// the new case being created.
/// </summary>
public interface INewCaseViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
	/// <summary>
	/// Interactively asks the user for a case folder path.
	/// </summary>
	Task BrowseForCaseFolder();

	/// <summary>
	/// Gets the name of the case.
	/// </summary>
	string CaseName { get; }

	/// <summary>
	/// Gets the path to the case.
	/// </summary>
	string Path { get; }

	/// <summary>
	/// Gets the database file extension being created.
	/// </summary>
	string DatabaseExtension { get; }
}
