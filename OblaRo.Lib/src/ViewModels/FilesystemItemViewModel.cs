/*
 * Tree-node view model over a filesystem item that loads the item's children on demand and keeps
 * them in a child list filtered by the ShowFiles and ShowFolders flags. Reload fetches the
 * children through GetChildItems and then hands them to the child list. The list copies both flags
 * into every child it initializes, so the settings spread down the tree. Changes to the item's
 * HasSubfolder property or to either child collection raise expandable notifications, and
 * item-side changes also trigger a rebuild of the child nodes.
 */
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Threading;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IFilesystemItemViewModel))]
    public class FilesystemItemViewModel : TreeItemViewModel<FilesystemItemViewModel, IFilesystemItem>, IFilesystemItemViewModel
    {
        #region Private members...

        private bool _showFiles;
        private bool _showFolders;
        /// <summary>
        /// Starts true so the first load always calls LoadContents, even when the item already has
        /// children, for example ones added through AddItemChild.
        /// </summary>
        private bool _isIncompletelyLoaded = true;

        #endregion

        #region Constructor...

        public FilesystemItemViewModel(IFileBrowserContext treeContext, IMediaContext mediaContext, ITreeItemContext treeNodeContext) : base(treeContext, treeNodeContext)
        {
            MediaContext = mediaContext;
        }

        #endregion

        #region Public methods...
        /// <summary>
        /// Item must be set. An equivalent child is never added twice, and the node is reloaded
        /// afterwards so the view-model children pick up the new item.
        /// </summary>
        public Task AddItemChild(IFilesystemItem child, IExecutionStatus status)
        {
            //  Ensure we have an item to add the child...
            var item = Item;
            Guard.IsNotNull(item);

            //  Add the child to the content...
            if (!item.Children.ContainsEquivalent(child))
            {
                item.AddChild(child);
            }

            //  Reload the node...
            return Reload(status);
        }

        /// <summary>
        /// The underlying item's children are cleared as well as the nodes; Item may be null here.
        /// </summary>
        public override void ClearChildren()
        {
            Item?.ClearChildren();
            base.ClearChildren();
        }

        #endregion

        #region Protected methods...

        /// <summary>
        /// The status range is split 0.7 for fetching the items and 0.3 for placing them into
        /// Children.
        /// </summary>
        protected override async Task Reload(IExecutionStatus status)
        {
            status.Message = "Loading folder contents...";
            var items = await GetChildItems(status.ToRange(0.7f));

            Guard.IsNotNull(items);
            Children.SetItems(items.ToReadOnly(), status.ToRange(0.3f));
        }

        protected override async Task<IReadOnlyArray<IFilesystemItem>> GetChildItems(IExecutionStatus status)
        {
            try
            {
                //  Get the item...
                var item = Item;
                // A missing item or a non-folder has no children, so nothing is loaded.
                if (item is null || !item.IsFolder)
                {
                    return ReadOnlyArray<IFilesystemItem>.Empty;
                }

                //  First time loading?
                if (item.ChildCount is 0 || _isIncompletelyLoaded)
                {
                    _isIncompletelyLoaded = false;
                    await item.LoadContents(ShowFolders, ShowFiles, status);
                }

                //  Get the child items...
                return item.Children;
            }
            catch (OperationCanceledException)
            {
                //  We were canceled... 
            }
            catch (UnauthorizedAccessException exc)
            {
                Log.Handle(exc, LogAspect.FileExplorer_LoadFolderContents);
            }
            catch (System.IO.IOException exc)
            {
                Log.Handle(exc, LogAspect.FileExplorer_LoadFolderContents);
            }

            //  We can't get the folder contents...
            return ReadOnlyArray<IFilesystemItem>.Empty;
        }

        protected override ITreeItemViewModelList CreateChildList()
        {
            return new FilesystemItemViewModelList(this);
        }

        /// <summary>
        /// The cast assumes the list came from CreateChildList; any other list type throws. The
        /// flags are copied before base initialization runs.
        /// </summary>
        protected override void InitializeChildList(ITreeItemViewModelList childList)
        {
            var list = (FilesystemItemViewModelList)childList;
            list.ShowFiles = ShowFiles;
            list.ShowFolders = ShowFolders;

            base.InitializeChildList(childList);
        }

        /// <summary>
        /// BindItem and UnbindItem add and remove the same handler, so rebinding does not leave
        /// duplicate subscriptions.
        /// </summary>
        protected override void BindItem(IFilesystemItem item)
        {
            base.BindItem(item);
            item.PropertyChanged += HandleItemPropertyChanged;
        }

        protected override void UnbindItem(IFilesystemItem item)
        {

            base.UnbindItem(item);
            item.PropertyChanged -= HandleItemPropertyChanged;
        }

        /// <summary>
        /// A change in the node list can change whether the node can be expanded.
        /// </summary>
        protected override void OnChildCollectionChanged(ICollectionChanges changes)
        {
            base.OnChildCollectionChanged(changes);
            OnHasSubfolderChanged();
        }

        protected void OnHasSubfolderChanged()
        {
            OnExpandableChanged();
        }

        /// <summary>
        /// The expandable state is raised first, then base handling runs, then the child nodes are
        /// rebuilt from the item's children.
        /// </summary>
        protected async override Task OnItemChildCollectionChanged(ICollectionChanges changes)
        {
            OnExpandableChanged();
            await base.OnItemChildCollectionChanged(changes);
            await SyncChildNodes(rebuild: true);
        }

        protected override void OnExpandedChanged()
        {
            base.OnExpandedChanged();
        }

        /// <summary>
        /// These view lifecycle hooks are sealed, so derived classes cannot change them; each one
        /// only forwards to base.
        /// </summary>
        protected sealed override void OnViewAppeared()
        {
            base.OnViewAppeared();
        }

        protected sealed override void OnViewAppearing()
        {
            base.OnViewAppearing();
        }

        protected sealed override void OnViewDisappeared()
        {
            base.OnViewDisappeared();
        }

        protected sealed override void OnViewDisappearing()
        {
            base.OnViewDisappearing();
        }

        #endregion

        #region Private methods...

        /// <summary>
        /// Only HasSubfolder is acted on; all other item property changes are ignored.
        /// </summary>
        private void HandleItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IFilesystemItem.HasSubfolder))
            {
                OnHasSubfolderChanged();
            }
        }

        #endregion

        #region Properties...

        protected IFilesystemItem FilesystemRoot => TreeContext.FilesystemRoot;

        public bool ShowFiles
        {
            get => _showFiles;
            set
            {
                // SetProperty returns false when the value is unchanged, which skips propagation,
                // resync and notification.
                if (!Notifier.SetProperty(ref _showFiles, value, out _)) return;

                //  Pass the property to the children...
                if (IsChildListCreated)
                {
                    // The child list is updated only if it already exists; a list created later
                    // gets the flag through InitializeChildList.
                    var children = Children;
                    if (children != null)
                    {
                        children.ShowFiles = value;
                    }
                }

                //  Reload the node children...
                SyncChildNodes(rebuild: true).HandleFaulted(LogAspect.Tasks_BackgroundOperation);

                OnPropertyChanged(nameof(ShowFiles));
            }
        }

        public bool ShowFolders
        {
            get => _showFolders;
            set
            {
                if (!Notifier.SetProperty(ref _showFolders, value, out _)) return;

                //  Pass the property to the children...
                if (IsChildListCreated)
                {
                    var children = Children;
                    if (children != null)
                    {
                        children.ShowFolders = value;
                    }
                }

                //  Reload the node children...
                SyncChildNodes(rebuild: true).HandleFaulted(LogAspect.Tasks_BackgroundOperation);

                OnPropertyChanged(nameof(ShowFolders));
            }
        }

        /// <summary>
        /// The cast throws if the base context is not an IFileBrowserContext. Root and Children use
        /// nullable casts and may be null.
        /// </summary>
        public new IFileBrowserContext TreeContext => (IFileBrowserContext)base.TreeContext;

        public IMediaContext MediaContext {  get; }

        public new IFilesystemRootViewModel? Root => (IFilesystemRootViewModel?)base.Root;

        public new FilesystemItemViewModelList? Children => (FilesystemItemViewModelList?)base.Children;

        #endregion
    }

    /// <summary>
    /// A child list that orders its nodes by their filesystem items and passes its ShowFiles and
    /// ShowFolders values into each child before base initialization.
    /// </summary>
    public class FilesystemItemViewModelList : TreeItemViewModelList<IFilesystemItemViewModel, IFilesystemItem>
    {
        #region Private members...

        private bool _showFiles;
        private bool _showFolders;

        #endregion

        #region Constructor...

        public FilesystemItemViewModelList(IFilesystemItemViewModel owner) : base(owner)
        {
            Guard.IsNotNull(owner);

            // Nodes are compared by their items through FilesystemItemComparer; a null node passes
            // a null item to the comparer.
            Sorter = (x, y) => FilesystemItemComparer.Default.Compare(x?.Item, y?.Item);
        }

        #endregion

        #region Protected methods...

        protected override void InitializeChild(IFilesystemItemViewModel child, IFilesystemItem item)
        {
            child.ShowFiles = ShowFiles;
            child.ShowFolders = ShowFolders;

            base.InitializeChild(child, item);
        }

        #endregion

        #region Properties...

        /// <summary>
        /// Unlike the node's setters, these only store the value; they neither push it to existing
        /// children nor trigger a resync.
        /// </summary>
        public bool ShowFiles { get => _showFiles; set => Notifier.SetProperty(ref _showFiles, value); }
        public bool ShowFolders { get => _showFolders; set => Notifier.SetProperty(ref _showFolders, value); }

        #endregion
    }
}
