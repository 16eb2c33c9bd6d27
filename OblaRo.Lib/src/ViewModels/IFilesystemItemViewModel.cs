using OblaRo.IO;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface to a file system object (for example, drive, folder, file).
/// </summary>
public interface IFilesystemItemViewModel : ITreeItemViewModel, OblaRo.Models.ITreeNode
{
	/// <summary>
	/// Ensures that the given child item is located within this item by adding it if necessary.
	/// </summary>
	/// <param name="child">The child item to be added to this item.</param>
	/// <param name="status">The execution status used to cancel the request.</param>
	Task AddItemChild(IFilesystemItem child, IExecutionStatus status);

	/// <summary>
	/// Gets or sets the filesystem item attached to this view model.
	/// </summary>
	IFilesystemItem Item { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether this model can show the files within it.
	/// </summary>
	bool ShowFiles { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether this model can show the folders within it.
	/// </summary>
	bool ShowFolders { get; set; }
}
