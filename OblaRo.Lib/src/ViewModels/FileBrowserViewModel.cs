/*
 * Drives a two-pane file explorer: a folder tree (TreeItems) and a list of the active folder's
 * contents (FileNodes). A change of tree selection starts UpdateActivePath, which loads a cloned
 * copy of the selected folder inside the "Load files" work operation and swaps its children into
 * FileNodes. Reload rebuilds the tree while keeping expanded folders expanded, and
 * SelectFolderPath waits for any pending reload before expanding to a path. BeginLoad keeps a
 * counter under SyncLock so IsLoading stays true while any load is running, and IsLoadingDelayed
 * is raised only after 500 ms. Selecting files recomputes CanAddSelectedPaths, and
 * AddSelectedPaths hands those files to the RegisterMedia command.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.ViewModels
{
    // Represents a filesystem explorer that displays a folder's navigation and content.
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IFileBrowserViewModel))]
    public class FileBrowserViewModel : TreeViewModelBase<IFilesystemRootViewModel, IFilesystemItem, IFilesystemItemViewModel, IFilesystemItem>, IFileBrowserViewModel
    {
        /// <summary>
        /// Completion source of the latest Reload. It is replaced under SyncLock, the previous one
        /// is canceled, and SelectFolderPath awaits it.
        /// </summary>
        private TaskCompletionSource _reloadTcs;
        private double _folderTreeWidth;
        private bool _isLoadingDelayed;
        private bool _isLoading;
        /// <summary>
        /// Number of open BeginLoad scopes, guarded by SyncLock; the loading flags clear only when
        /// it returns to 0.
        /// </summary>
        private int _loadCount;
        private IFilesystemItemViewModel _activeFolderNode;
        private FilesystemItemViewModelList _fileNodes;
        private bool _canAddSelectedPaths;

        public FileBrowserViewModel(IFileBrowserContext treeContext) : base(treeContext)
        {
            DisplayName = "Files";
            // Until a folder is selected, FileNodes wraps the tree root.
            FileNodes = new FilesystemItemViewModelList(TreeRoot);
            SelectedFileNodes = new ObservableList<IFilesystemItemViewModel>();
            // Keeps CanAddSelectedPaths in step with the file-list selection.
            SelectedFileNodes.ItemsChanged += HandleSelectedFileItemsChanged;

            // Default folder tree width to visible.
            IsFolderTreeVisible = true;

            this.SetViewSynchronizationEnabled(FileNodes);
            this.SetViewSynchronizationEnabled(SelectedFileNodes);
        }

        public void HandleFileListMouseDoubleClick()
        {
            try
            {
                // Only the first selected entry counts, and only a folder navigates;
                // double-clicking a file does nothing.
                var selectedItem = SelectedFileNodes.ReadOnly.FirstOrDefault()?.Item;

                if (selectedItem != null && selectedItem.IsFolder)
                {
                    SelectFolderPath(selectedItem.Path).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                }
            }
            catch (Exception ex)
            {
                Log.Handle(ex, LogAspect.FileExplorer_LoadFolderContents, false);

            }
        }

        public void AddSelectedPaths()
        {
            var paths = SelectedFileNodes.ReadOnly.Select(i => i.Item?.Path).WhereNotNull().ToReadOnly();

            // No selected paths, or no open case to hold, means nothing is registered.
            if (paths.Count == 0) return;

            if (!ViewModelContext.Case.TryHold(out var caseContext)) return;
            using (caseContext)
            {
                var mediaEligible = caseContext.MediaRegistrar.HasValidMediaRegistrationPath(paths);
                var transcriptEligible = PathHelper.HasValidTranscriptImportSource(paths);
                // Either check is enough, which is the same rule HandleSelectedFileItemsChanged
                // uses for CanAddSelectedPaths.
                if (mediaEligible || transcriptEligible)
                {
                    var parameters = new RegisterMediaParameter(paths);
                    Commands.RegisterMedia.Execute(parameters).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                }
            }
        }

        public void HandleRefreshClick()
        {
            try
            {
                // Clear all cached folder contents.
                foreach (IFilesystemItemViewModel node in TreeItems)
                {
                    node.Item?.ClearChildren();
                }

                // Not awaited. Reload logs its own non-cancellation errors, and HandleFaulted
                // covers anything else.
                Reload().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }
            catch (Exception ex)
            {
                Log.Handle(ex, LogAspect.FileExplorer_LoadFolderContents, false);
            }
        }

        public void HandlePathUpClick()
        {
            try
            {
                // The parent of the last selected tree node. It is null at the top, so nothing
                // happens there.
                var parent = ((TreeItems.SelectedDescendants.LastOrDefault() as ITreeItemViewModel)?.Parent as IFilesystemItemViewModel);
                if (parent != null)
                {
                    SelectFolder(parent);
                }
            }
            catch (Exception ex)
            {
                Log.Handle(ex, LogAspect.FileExplorer_LoadFolderContents, false);
            }
        }

        public async Task Reload()
        {
            using (BeginLoad())
            {
                // Create new reload task.

                TaskCompletionSource tcs;

                using (TimedLocker.Lock(SyncLock))
                {
                    tcs = _reloadTcs;
                    // A SelectFolderPath still awaiting the older reload sees cancellation and
                    // selects nothing.
                    tcs?.TrySetCanceled();

                    tcs = new TaskCompletionSource();
                    _reloadTcs = tcs;
                }

                try
                {
                    // Get the expanded folders before reloading.

                    IEnumerable<IFilesystemItem> expandedFolderItems = TreeItems.Descendants.Where(n => n.IsExpanded).Select(n => n.Item as IFilesystemItem).WhereNotNull();
                    // Restoration matches by IFilesystemItem equality, so only rebuilt nodes whose
                    // items compare equal to old ones are re-expanded.
                    var expandedItems = new HashSet<IFilesystemItem>(expandedFolderItems);

                    // Load all folder contents.

                    TreeRoot.ClearChildren();
                    await TreeRoot.Refresh();

                    // Restore node expansion.

                    foreach (ITreeNode node in TreeItems.Descendants)
                    {
                        // Re-expansion will trigger loading of each expanded node's children, so no need to also load content here.
                        node.IsExpanded = expandedItems.Contains(node.Item);
                    }

                    // Clear the active folder node to allow a new selection to take place.
                    // The active folder node will eventually be set in UpdateActivePath.
                    FileNodes?.ClearAll();

                    // Signalled only after expansion is restored, so a waiting SelectFolderPath
                    // expands paths on the rebuilt tree.
                    tcs.TrySetResult();
                }
                catch (OperationCanceledException)
                {
                    tcs.TrySetCanceled();
                    throw;
                }
                catch (Exception ex)
                {
                    // The fault is kept on tcs, so a waiting SelectFolderPath rethrows it, but
                    // Reload itself completes normally after logging.
                    tcs.TrySetException(ex);
                    Log.Handle(ex, LogAspect.FileExplorer_LoadFolderContents, false);
                }
            }
        }

        protected async Task<IFilesystemItemViewModel> SelectFolderPath(string path, bool expand = false)
        {
            if (path == null) return null;

            var task = _reloadTcs?.Task;
            // Waits for an unfinished Reload so the path is expanded on the rebuilt tree rather
            // than the one being cleared.
            if (task != null && !task.IsCompleted) await task;

            using (BeginLoad())
            {
                // A null result means the path could not be found; this is logged at info level
                // and null is returned.
                var node = await TreeRoot.ExpandPath(path);

                if (node == null)
                {
                    Log.Info($"Unable to locate path: '{path}'", LogAspect.FileExplorer_LoadFolderContents);
                    return null;
                }

                SelectFolder(node);

                // OnCaseOpened passes true so the case folder opens expanded.
                if (expand)
                    node.IsExpanded = true;

                return node;
            }
        }

        protected void SelectFolder(IFilesystemItemViewModel node)
        {
            // Replaces the whole tree selection with just this node.
            TreeRoot.SetSelection(ReadOnlyArray.AsReadOnlyArrayOf(node));
        }

        protected override void OnSelectionChanged()
        {
            using (BeginNotifySuspensionScope())
            {
                base.OnSelectionChanged();

                // Not awaited, so only the synchronous start of UpdateActivePath, which clears
                // SelectedFileNodes and replaces FileNodes, runs inside the suspension scope.
                UpdateActivePath().HandleFaulted(LogAspect.FileExplorer_LoadFolderContents);
            }
        }

        protected override void OnViewAppeared()
        {
            base.OnViewAppeared();
            UpdateActivePath().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        protected async Task UpdateActivePath()
        {
            using (BeginLoad())
            {
                // The last selected descendant is treated as the active folder; with no selection
                // nothing loads.
                var node = TreeItems.SelectedDescendants.LastOrDefault();
                var folder = node?.Item;
                if (folder == null) return;

                // Clear selected items and previous node contents while keeping node header visible.

                SelectedFileNodes.Clear();
                FileNodes = new FilesystemItemViewModelList(node);
                OnPropertyChanged(nameof(HasFileNodes));

                // Update the new node's children and gather its contained file nodes.
                // This needs to be done without updating the UI for the new node to prevent UI flicker.

                try
                {
                    // Results are applied only when the token has not been canceled, and a
                    // canceled run's OperationCanceledException is swallowed below.
                    using (var token = ViewModelContext.LoadFilesOp.CreateToken(true))
                    {
                        await token.Run(async status =>
                        {
                            status.Message = "Loading '" + folder.DisplayName + "'...";

                            // Use a clone so we don't affect the tree node UI while loading new items.
                            folder = folder.Clone(false);
                            await folder.LoadContents(includeFolders: true, includeFiles: true, status);

                            var items = folder.Children;

                            // Set node properties on UI thread.
                            if (!token.IsCancellationRequested)
                            {
                                // ActiveFolderNode changes only after contents load, so
                                // HasParentNode and HasActiveFolderNode describe the folder
                                // actually shown.
                                ActiveFolderNode = node;
                                FileNodes.SetItems(items, status);
                                OnPropertyChanged(nameof(HasFileNodes));
                            }
                        });
                    }
                }
                catch (OperationCanceledException) { }
            }
        }

        private DeferredAction BeginLoad()
        {
            using (TimedLocker.Lock(SyncLock))
            {
                // The first scope of a burst clears any leftover delayed flag. For example, a
                // Reload overlapping a SelectFolderPath raises the count to 2, and the flags stay
                // set until both have ended.
                if (_loadCount == 0) IsLoadingDelayed = false;
                _loadCount++;
                IsLoading = true;
            }

            // Delay showing loading notification to avoid unnecessary 'flicker' 
            // that is distracting for quick loads.

            Task.Run(async () =>
            {
                // A load that ends within 500 ms never sets IsLoadingDelayed; a longer one sets it
                // while IsLoading is still true.
                await Task.Delay(500);

                using (TimedLocker.Lock(SyncLock))
                {
                    if (IsLoading)
                        IsLoadingDelayed = true;
                }
            }).HandleFaulted(LogAspect.Tasks_BackgroundOperation);

            // Callers dispose this in a using block, and the wrapped action decrements the count,
            // clearing both flags when it reaches 0.
            return new DeferredAction(() =>
            {
                using (TimedLocker.Lock(SyncLock))
                {
                    _loadCount--;
                    if (_loadCount == 0)
                    {
                        IsLoadingDelayed = false;
                        IsLoading = false;
                    }
                }
            });
        }

        protected override async Task OnCaseOpened(CaseOpenedMessage msg)
        {
            await base.OnCaseOpened(msg);
            if (ViewModelContext.Case.TryHold(out var caseContext))
            {
                using (caseContext)
                {
                    // On case open, the browser navigates to the case folder and expands it.
                    await SelectFolderPath(caseContext.CasePaths.CaseFolder, true);
                }
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            private set => Notifier.SetProperty(ref _isLoading, value);
        }

        public bool IsLoadingDelayed
        {
            get => _isLoadingDelayed;
            private set => Notifier.SetProperty(ref _isLoadingDelayed, value);
        }

        /// <summary>
        /// False when there is no active folder or its parent node has no item.
        /// </summary>
        public bool HasParentNode => ActiveFolderNode?.Parent?.Item != null;
        public bool HasActiveFolderNode => ActiveFolderNode != null;

        public bool IsFolderTreeVisible
        {
            // Visibility is derived from width: above 10 is visible. Setting true restores 300
            // only when the width is below 10, and setting false collapses it to 0.
            get => FolderTreeWidth > 10;
            set
            {
                if (value && FolderTreeWidth < 10)
                    FolderTreeWidth = 300;
                else if (!value)
                    FolderTreeWidth = 0;
            }
        }

        private void HandleSelectedFileItemsChanged(object sender, CollectionChangeEventArgs<IFilesystemItemViewModel> e)
        {
            var paths = SelectedFileNodes.ReadOnly.Select(i => i.Item?.Path).WhereNotNull().ToReadOnly();
            // Same eligibility as AddSelectedPaths; false when there are no paths or no case can
            // be held.
            if (paths.Count == 0)
            {
                    CanAddSelectedPaths = false;
                return;
            }

            if (!ViewModelContext.Case.TryHold(out var caseContext))
            {
                CanAddSelectedPaths = false;
                return;
            }
            using (caseContext)
            {
                CanAddSelectedPaths = caseContext.MediaRegistrar.HasValidMediaRegistrationPath(paths)
                    || PathHelper.HasValidTranscriptImportSource(paths);
            }
        }

        public double FolderTreeWidth
        {
            get => _folderTreeWidth;
            set
            {
                // NaN is ignored and the previous width is kept.
                if (double.IsNaN(value)) return;

                // IsFolderTreeVisible is notified only on an actual width change.
                if (!Notifier.SetProperty(ref _folderTreeWidth, value, out _, true))
                    return;
                OnPropertyChanged(nameof(IsFolderTreeVisible));
                OnPropertyChanged(nameof(FolderTreeWidth));
            }
        }

        public FilesystemItemViewModelList TreeItems => (FilesystemItemViewModelList)base.TreeItems;
        public FilesystemItemViewModelList FileNodes
        {
            get => _fileNodes;
            set => Notifier.SetProperty(ref _fileNodes, value);
        }
        public ObservableList<IFilesystemItemViewModel> SelectedFileNodes { get; }

        public IFilesystemItemViewModel ActiveFolderNode
        {
            get => _activeFolderNode;
            set
            {
                // The dependent Has… properties are notified only when the node actually changes.
                if (!Notifier.SetProperty(ref _activeFolderNode, value, out _, true))
                    return;
                OnPropertyChanged(nameof(HasParentNode));
                OnPropertyChanged(nameof(HasActiveFolderNode));
                OnPropertyChanged(nameof(ActiveFolderNode));
            }
        }

        /// <summary>
        /// A null FileNodes yields null &gt; 0, which is false.
        /// </summary>
        public bool HasFileNodes => FileNodes?.Count > 0;

        /// <summary>
        /// Hides the base property with the file-browser context type that the constructor
        /// requires.
        /// </summary>
        public new IFileBrowserContext ViewModelContext => (IFileBrowserContext)base.ViewModelContext;

        public bool CanAddSelectedPaths
        {
            get => _canAddSelectedPaths;
            set
            {
                Notifier.SetProperty(ref _canAddSelectedPaths, value);
            }
        }

        public override bool IsInputFocusable => true;
    }
}
