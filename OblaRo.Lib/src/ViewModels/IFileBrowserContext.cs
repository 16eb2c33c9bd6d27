using OblaRo.IO;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a context service with regard to a file browser.
/// </summary>
public interface IFileBrowserContext : ITreeContext<IFilesystemRootViewModel, IFilesystemItem, IFilesystemItemViewModel>, IHasDispatcher
{
	/// <summary>
	/// Creates a new model for the given path.
	/// </summary>
	IFilesystemItem CreateFilesystemItem(string path);

	/// <summary>
	/// Gets a new model for the filsystem.
	/// </summary>
	IFilesystemItem FilesystemRoot { get; }

	/// <summary>
	/// Gets load files operation.
	/// </summary>
	WorkOperation LoadFilesOp { get; }
}
