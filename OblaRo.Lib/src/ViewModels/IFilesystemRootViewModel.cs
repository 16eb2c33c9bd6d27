using OblaRo.IO;
using OblaRo.Models;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface for the root model to one or more trees.
/// </summary>
public interface IFilesystemRootViewModel : IFilesystemItemViewModel, ITreeRootViewModel
{
	/// <summary>
	/// Expands the tree to find the intended base.
	/// </summary>
	/// <param name="path">The folder path to search for.</param>
	Task<IFilesystemItemViewModel> ExpandPath(string path);
}
