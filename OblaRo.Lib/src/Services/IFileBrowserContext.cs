/*
 * Extends the tree context for filesystem browsing, adding a root item, a factory that turns a
 * path into an item, and a load operation.
 */
using OblaRo.IO;
using OblaRo.ViewModels;

namespace OblaRo.Services;

public interface IFileBrowserContext : ITreeContext<IFilesystemRootViewModel, IFilesystemItem, IFilesystemItemViewModel>
{
    IFilesystemItem CreateFilesystemItem(string path);
    IFilesystemItem FilesystemRoot { get; }
    Threading.WorkOperation LoadFilesOp { get; }
}
