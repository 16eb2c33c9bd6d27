/*
 * Base for nodes of a file system tree, with change-notifying properties and a lazily created
 * child list. Contents are loaded through LoadContents. A single caller runs the subclass's
 * LoadContentsInternal, while concurrent callers await the same TaskCompletionSource, and
 * HasLoadedContents reflects whether that task has finished. Changes to the child list are
 * reported by the owned list back to its owner, which raises both the synchronous and the
 * asynchronous ChildCollectionChanged events. ClearChildren empties the list and replaces the
 * completion source, so the contents can be loaded again.
 */
using System.Runtime.InteropServices;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Utils;
using MvvmCross.ViewModels;

namespace OblaRo.IO
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IFilesystemItem))]
    public abstract class FilesystemItem<TSelf> : ObservableObject, IFilesystemItem where TSelf : FilesystemItem<TSelf>
    {
        #region Child Classes
        /// <summary>
        /// A child list that forwards each batch of changes to its owning item after the base class
        /// has handled the batch, so handlers see the updated collection.
        /// </summary>
        public class FilesystemItemListInternal : ChildList<TSelf, IFilesystemItem>
        {
            protected FilesystemItemListInternal(TSelf owner) : base(owner) { }

            protected override void OnEndChanging(ICollectionChanges<IFilesystemItem> items)
            {
                base.OnEndChanging(items);
                ((FilesystemItem<TSelf>?) this.Owner)?.OnChildCollectionChanged(items, this.ReadOnly);
            }
        }

        /// <summary>
        /// Exists so the lazy factory can construct the list: the enclosing class cannot call the
        /// protected constructor of the nested base, but it can call this public one.
        /// </summary>
        private sealed class OwnedChildList : FilesystemItemListInternal
        {
            public OwnedChildList(TSelf owner) : base(owner) { }
        }
        #endregion

        #region Fields
        /// <summary>
        /// Created on first access of Children. ChildCount and the interface Children views check
        /// IsValueCreated so that they never create it.
        /// </summary>
        protected readonly Lazy<ObservableList<IFilesystemItem>> _children;
        /// <summary>
        /// Shared by every LoadContents caller; it is replaced whenever a fresh load must be
        /// possible.
        /// </summary>
        private TaskCompletionSource<object?> _loadContents = new();

        private bool _hasChildren;
        private bool _hasSubfolder;
        private string _displayName;
        private FilesystemItemType _type;
        private bool _exists;
        private string _path;
        private long _byteLength;
        private string _typeDescription;
        private int _sortClass;
        private DateTime _createdDate;
        private DateTime _modifiedDate;
        #endregion

        #region Constructors
        protected FilesystemItem(IFileManager fileManager)
        {
            // The cast holds because of the TSelf constraint: a derived class names itself as
            // TSelf, so this is the concrete owner.
            _children = new Lazy<ObservableList<IFilesystemItem>>(() => new OwnedChildList((TSelf)this));
            this.FileManager = fileManager;
        }
        #endregion

        #region Abstract Methods
        public abstract IFilesystemItem Clone(bool deepCopy = false);
        #endregion

        #region Public Methods
        public event EventHandler<CollectionChangeEventArgs>? ChildCollectionChanged;
        public event AsyncEventHandler<CollectionChangeEventArgs>? ChildCollectionChangedAsync;

        /// <summary>
        /// Unloads the <see cref="Children"/> collection, if it has loaded.
        /// </summary>
        public virtual void ClearChildren()
        {
            // The clear and the load-state reset run inside one notification suspension scope.
            using (this.BeginNotifySuspensionScopeLocked(false))
            {
                if (_children.IsValueCreated)
                {
                    this.Children.Clear();
                }

                this.IsLoadingContents = false;
                // Cancelling releases any callers still awaiting the old task. The new source
                // makes HasLoadedContents false, so the next LoadContents loads again.
                _loadContents.TrySetCanceled();
                _loadContents = new TaskCompletionSource<object?>();
            }
        }

        /// <summary>
        /// Reading Children here creates the list if needed; the result is whatever TryAdd reports.
        /// </summary>
        public bool AddChild(IFilesystemItem child) =>
            this.Children.TryAdd(child);

        public virtual IFilesystemItem? FindParent() => this.Parent;
        #endregion

        #region Public Methods
        /// <summary>
        /// Load subfolders and/or files
        /// </summary>
        public async Task LoadContents(bool includeFolders, bool includeFiles, IExecutionStatus status)
        {
            // Does nothing once the current source has completed. The COMException and
            // access-denied paths below also complete it, so those outcomes are not retried until
            // ClearChildren replaces the source.
            if (!this.HasLoadedContents)
            {
                var doLoad = false;
                // The check and the set of IsLoadingContents happen under the same lock, so only
                // one caller runs the load and the others take the wait branch.
                using (TimedLocker.Lock(this.SyncLock))
                {
                    if (!this.IsLoadingContents)
                    {
                        doLoad = true;
                        this.IsLoadingContents = true;
                    }
                }

                // Waiters share the loader's outcome: they resume on success or on the handled
                // failures, and rethrow if the load faults.
                if (!doLoad)
                {
                    // Another load operation is in-progress. Just wait for it to complete
                    await _loadContents.Task;
                }
                else
                {
                    try
                    {
                        await this.LoadContentsInternal(includeFolders, includeFiles, status);
                        // IsLoadingContents stays true after success; HasLoadedContents now
                        // returns true, so later calls return at once.
                        _loadContents.SetResult(null);
                    }
                    catch (COMException e)
                    {
                        // COM failures are only logged at info level, and the load is completed as
                        // if it had succeeded, so waiters resume normally.
                        Log.Info($"Failed to load filesystem contents ({e.GetType().Name}: {e.Message}", LogAspect.FileExplorer_LoadFolderContents);
                        using (TimedLocker.Lock(this.SyncLock))
                        { 
                            this.IsLoadingContents = false;
                            _loadContents.SetResult(null);
                        }
                    }
                    catch (Exception ex) when (ex.Unwrap() is UnauthorizedAccessException uae)
                    {
                        // When the unwrapped exception is an UnauthorizedAccessException, the load
                        // is likewise logged and completed rather than rethrown to waiters.
                        Log.Info($"Failed to load filesystem contents: ({uae.GetType().Name}: {uae.Message}", LogAspect.FileExplorer_LoadFolderContents);
                        using (TimedLocker.Lock(this.SyncLock))
                        {
                            this.IsLoadingContents = false;
                            _loadContents.SetResult(null);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any other failure faults the current source, so awaiting callers
                        // rethrow. Swapping in a new source makes HasLoadedContents false again.
                        Log.Handle(e, LogAspect.FileExplorer_LoadFolderContents);

                        using (TimedLocker.Lock(this.SyncLock))
                        {
                            this.IsLoadingContents = false;
                            _loadContents.TrySetException(e);

                            // Reset the task completion source, since a future attempt may succeed
                            _loadContents = new TaskCompletionSource<object?>();
                        }
                    }
                }
            }
        }
        #endregion

        #region Abstract Methods
        public abstract IFilesystemItem? Parent { get; set; }
        #endregion

        #region IObservableObject Implementation
        object ICanClone.Clone(bool deepCopy) => this.Clone(deepCopy);
        #endregion

        #region Protected Methods
        /// <summary>
        /// The default loads nothing. Subclasses override it to fill Children, and exceptions
        /// thrown here are handled by LoadContents.
        /// </summary>
        protected virtual Task LoadContentsInternal(bool includeFolders, bool includeFiles, IExecutionStatus status) => Task.CompletedTask;

        protected override IEnumerable<NotifySuspensionScope> PropagateSuspension()
        {
            // Suspending this item also suspends its child list. This reads Children, and so it
            // creates the list.
            return base.PropagateSuspension().Append(this.Children.BeginNotifySuspensionScope(true));
        }

        /// <summary>
        /// Both events receive the same args object. The items argument, the list's read-only view,
        /// is unused here but is passed on for overrides.
        /// </summary>
        protected virtual void OnChildCollectionChanged(ICollectionChanges<IFilesystemItem> changes, IReadOnlyArray<IFilesystemItem> items)
        {
            var e = new CollectionChangeEventArgs(changes);
            this.Notifier.RaiseEvent(this.ChildCollectionChanged, e);
            this.Notifier.RaiseEvent(this.ChildCollectionChangedAsync, e);
        }
        #endregion

        #region Properties
        protected bool IsLoadingContents { get; private set; } = false;
        /// <summary>
        /// True once the current source has finished in any state: succeeded, canceled or faulted.
        /// </summary>
        public bool HasLoadedContents => _loadContents.Task.IsCompleted;

        public ObservableList<IFilesystemItem> Children => _children.Value;
        public string DisplayName { get => _displayName; protected set => this.Notifier.SetProperty(ref _displayName, value); }
        public bool Exists { get => _exists; protected set => this.Notifier.SetProperty(ref _exists, value); }
        public string Path { get => _path; protected set => this.Notifier.SetProperty(ref _path, value); }
        public int SortClass { get => _sortClass; protected set => this.Notifier.SetProperty(ref _sortClass, value); }
        public FilesystemItemType Type
        {
            get => _type;
            protected set
            {
                // The dependent Is* flags are raised only when the value actually changes.
                if (this.Notifier.SetProperty(ref _type, value, out _))
                {
                    this.OnPropertyChanged(nameof(this.IsHost));
                    this.OnPropertyChanged(nameof(this.IsVolume));
                    this.OnPropertyChanged(nameof(this.IsFolder)); 
                    this.OnPropertyChanged(nameof(this.IsFile));
                    this.OnPropertyChanged(nameof(this.Type));
                }
            }
        }
        public bool IsFolder => this.Type == FilesystemItemType.Folder;
        public bool IsFile => this.Type == FilesystemItemType.File;
        public bool IsVolume => this.Type == FilesystemItemType.Volume;
        public bool IsHost => this.Type == FilesystemItemType.Host;
        public long ByteLength { get => _byteLength; protected set => this.Notifier.SetProperty(ref _byteLength, value); }
        public string TypeDescription { get => _typeDescription; protected set => this.Notifier.SetProperty(ref _typeDescription, value); }
        public DateTime CreatedDate { get => _createdDate; protected set => this.Notifier.SetProperty(ref _createdDate, value); }
        public DateTime ModifiedDate { get => _modifiedDate; protected set => this.Notifier.SetProperty(ref _modifiedDate, value); }
        public bool HasSubfolder
        {
            get => _hasSubfolder;
            protected set
            {
                // Setting this to true also sets HasChildren to true; setting it to false leaves
                // HasChildren unchanged.
                if (this.Notifier.SetProperty(ref _hasSubfolder, value, out var updated))
                {
                    if (value)
                    {
                        this.HasChildren = true;
                    }
                    this.OnPropertyChanged(nameof(this.HasSubfolder));
                }
            }
        }
        public bool HasChildren { get => _hasChildren; protected set => this.Notifier.SetProperty(ref _hasChildren, value); }
        /// <summary>
        /// Returns 0, without creating the list, when Children has never been read.
        /// </summary>
        public int ChildCount => _children.IsValueCreated ? this.Children.Count : 0;
        public bool HasParent => this.Parent != null;

        IParent? IHasParent.Parent => this.Parent;
        IParent? IChild.Parent { get => this.Parent; set => this.Parent = (IFilesystemItem?)value; }
        /// <summary>
        /// Both read-only views return an empty array instead of forcing the list into existence.
        /// </summary>
        IReadOnlyArray<IChild> IHasChildren.Children => _children.IsValueCreated ? this.Children.ReadOnly : ReadOnlyArray<IChild>.Empty;
        IReadOnlyArray<IFilesystemItem> IParent<IFilesystemItem>.Children => _children.IsValueCreated ? this.Children.ReadOnly : ReadOnlyArray<IFilesystemItem>.Empty;

        /// <summary>
        /// Gets the <see cref="FileManager"/> representing the drive or file system that this item belongs to
        /// </summary>
        public IFileManager FileManager { get; }
        #endregion
    }
}
