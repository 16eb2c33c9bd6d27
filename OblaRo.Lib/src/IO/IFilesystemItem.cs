/*
 * A node in a browsable file-system tree whose parent and children are of the same type, and which
 * can be a host, volume, folder or file. LoadContents fills its children, asking for folders,
 * files or both, and ClearChildren empties them. HasLoadedContents reports whether contents have
 * been loaded.
 */
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.IO
{
    public interface IFilesystemItem : IObservableObject, IParent<IFilesystemItem>, IChild<IFilesystemItem>, IDraggable, ICanClone<IFilesystemItem>, IHasPath
    {
        bool AddChild(IFilesystemItem child);

        Task LoadContents(bool includeFolders, bool includeFiles, IExecutionStatus status);

        void ClearChildren();

        IFilesystemItem FindParent();

        string DisplayName { get; }

        bool Exists { get; }

        bool IsFile { get; }

        bool IsFolder { get; }

        bool IsVolume { get; }

        bool IsHost { get; }

        long ByteLength { get; }

        string TypeDescription { get; }

        bool HasSubfolder { get; }

        bool HasLoadedContents { get; }

        FilesystemItemType Type { get; }

        int SortClass { get; }

        IFileManager FileManager { get; }
    }
}
