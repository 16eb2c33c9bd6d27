namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view-providing model that browses the filesystem on the computer.
/// </summary>
public interface IFileBrowserViewModel : IDockableViewModel, ITreeViewModel
{
	/// <summary>
	/// Reloads the current file.
	/// </summary>
	Task Reload();

	/// <summary>
	/// Gets the tree roots included within this context.
	/// </summary>
	IFilesystemRootViewModel TreeRoot { get; }
}
