using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.ViewModels
{
    /// <summary>
    /// Implements the <see cref="ITreeViewModel"/> interface.
    /// </summary>
    /// <typeparam name="TRootViewModel">View model type for the tree root</typeparam>
    /// <typeparam name="TRootItem">Item type for the tree root</typeparam>
    /// <typeparam name="TItemViewModel">View model type for the tree's items</typeparam>
    /// <typeparam name="TItem">Item type for the tree's items</typeparam>
    public abstract class TreeViewModelBase<TRootViewModel, TRootItem, TItemViewModel, TItem>
        : CloseableViewModelBase, ITreeViewModel
        where TRootViewModel : class, ITreeRootViewModel
        where TRootItem : class
        where TItemViewModel : class, ITreeItemViewModel
        where TItem : class, IEquivalence, IHierarchic
    {
        /// <summary>
        /// The root is created on first access, not in the constructor, so that
        /// ViewModelContext.CreateRoot runs only when the tree is first needed.
        /// </summary>
        private readonly Lazy<TRootViewModel> _treeRoot;
        /// <summary>
        /// Starts empty, never null, so readers and the equivalence check in OnSelectionChanged
        /// need no null check.
        /// </summary>
        private IReadOnlyArray<TItem> _selectedItems = ReadOnlyArray<TItem>.Empty;

        /// <summary>
        /// Occurs when the selected items changes.
        /// </summary>
        public event EventHandler? SelectionChanged;

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TreeViewModelBase{TRootViewModel, TRootItem, TItemViewModel, TItem}"/> class.
        /// </summary>
        /// <param name="treeContext">View model context</param>
        protected TreeViewModelBase(ITreeContext<TRootViewModel, TRootItem, TItemViewModel> treeContext)
            : base(treeContext)
        {
            // The factory is bound here but not called. The first read of TreeRoot invokes it.
            _treeRoot = new Lazy<TRootViewModel>(ViewModelContext.CreateRoot);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Sets the <see cref="SelectedItems"/> property to an empty sequence.
        /// </summary>
        public void InvalidateSelection()
        {
            SelectedItems = ReadOnlyArray<TItem>.Empty;
        }
        #endregion

        #region Drag and Drop

        /// <summary>
        /// Overrides the base method to initialize a drag-drop operation.
        /// </summary>
        /// <param name="e">Event arguments</param>
        protected override void OnDragOver(DragDropEventArgs e)
        {
            // Sets e.IsHandled only when some tree item accepts the drop. Otherwise the event goes
            // on to other handlers.
            if (TryGetDragDropInfo(e.DragDrop, out _))
            {
                e.IsHandled = true;
            }
        }

        /// <summary>
        /// Overrides the base method to apply the action for the a drag-drop operation.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnDropped(DragDropEventArgs e) 
        {
            // This runs the same lookup as OnDragOver, so the target is chosen again at drop time
            // rather than cached from the hover.
            if (TryGetDragDropInfo(e.DragDrop, out var dropTarget))
            {
                e.IsHandled = true;
                // The drop runs without being awaited. Faults are logged through HandleFaulted, so
                // a failed drop never reaches the UI event.
                dropTarget.AcceptDrop(e.DragDrop).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }
        }

        #endregion

        #region Event and Notification Handling

        /// <summary>
        /// Overrides the base method to observe state when the view is appearing.
        /// </summary>
        protected override void OnViewAppeared()
        {
            // The base runs first, then the selection handler is attached.
            base.OnViewAppeared();

            // Initializes the tree items and the registration for selection changes
            _ = TreeRoot.Children;
            // TreeItems resolves to TreeRoot.Children, so this subscribes to the same collection
            // that the line above created.
            TreeItems.SelectedDescendantCollectionChanged += HandleTreeItemsSelectionChanged;
        }

        /// <summary>
        /// Overrides the base method to unobserve state when the view is disappearing.
        /// </summary>
        protected override void OnViewDisappeared()
        {
            // This detaches before the base teardown and mirrors OnViewAppeared. Without it, a
            // hidden view would keep receiving selection callbacks.
            TreeItems.SelectedDescendantCollectionChanged -= HandleTreeItemsSelectionChanged;
            base.OnViewDisappeared();
        }

        /// <summary>
        /// Called when <see cref="SelectedItems"/> has changed.
        /// </summary>
        protected virtual void OnSelectionChanged()
        {
            // This runs on a thread-pool thread after the debounce delay, so the read and the swap
            // of SelectedItems are serialized under SyncLock.
            using (var lk = TimedLocker.Lock(SyncLock))
            {
                // Descendants whose Item is not a TItem are dropped, so placeholder rows or other
                // item types never enter SelectedItems.
                var newItems = TreeItems.SelectedDescendants
                    .Select(d => d.Item as TItem)
                    .WhereNotNull()
                    .ToReadOnly();

                // Determine whether the selection has changed and update the SelectedItems property if so
                if (newItems.IsSequenceEquivalent(SelectedItems))
                    return;
                else
                    SelectedItems = newItems;
            }

            // Raised outside the lock so that handlers cannot run while SyncLock is held. It is
            // skipped when the selection is equivalent to the previous one.
            Notifier.RaiseEvent(SelectionChanged);
        }

        /// <summary>
        /// Tries to determine the drop-target view model for a drag-drop operation.
        /// Sets the property-references for the given <i>dragDrop</i> parameter
        /// and also specificies the drop-target view model.
        /// </summary>
        /// <param name="dragDrop">Drag-drop operation info</param>
        /// <param name="dropTarget">Drop-target view model</param>
        /// <returns><see langword="true"/> if successful; <see langword="false"/> otherwise.</returns>
        private bool TryGetDragDropInfo(DragDropInfo dragDrop, out TItemViewModel dropTarget)
        {
            // Callers must use dropTarget only when the method returns true. On false it is null,
            // or it is the item that refused the drop.
            dropTarget = default!;

            /*
             * If the drop occurred onto a child view model, 
             * determine that it can best handle the drop
             */

            if (dragDrop.DroppedOnto is TItemViewModel viewModel)
            {
                // The drop landed directly on an item, so only that item is asked. Nothing else is
                // tried if it refuses.
                dropTarget = viewModel;
                if (dropTarget.TryGetDragDropInfo(dragDrop))
                    return true;
            }
            else if (dragDrop.DroppedOnto is ITreeViewModel treeViewModel)
            {
                /*
                 * Otherwise the drop must have occurred onto blank space in
                 * either the root item view model or this view model; account for these two cases
                 */

                var root = treeViewModel.TreeRoot as TItemViewModel;

                // A root that is not a TItemViewModel cannot take a drop, so the method falls
                // through to return false.
                if (root != null)
                {
                    // Blank space below the items can only be resolved by walking the expanded
                    // nodes.
                    var expanded = root.Children.ExpandedDescendants;

                    // If the tree is completely collapsed, 
                    // it's always appropriate to call on the root item view model.
                    if (expanded.Count == 0)
                    {
                        // With nothing expanded, the root is the only candidate.
                        if (root.TryGetDragDropInfo(dragDrop))
                        {
                            dropTarget = root;
                            return true;
                        }

                        // The root refused the drop. The drag info is reset to point at the root
                        // with no collection, index 0 and no position before the method returns
                        // false.
                        dragDrop.DroppedIntoCollection = null;
                        dragDrop.DroppedAtIndex = 0;
                        dragDrop.DroppedOnto = root;
                        dragDrop.DropPosition = DropPosition.None;
                    }
                    else
                    {
                        /*
                         * Otherwise the drop must have occurred into an expanded node.
                         * Determine the node into which the drop occurred so that we can call
                         * on its last child view model (if applicable)
                         */

                        for (var node = expanded.Last().Parent; node != null; node = node.Parent)
                        {
                            // This walks upward from the parent of the last expanded descendant.
                            // That node is where the visible list ends, so blank space below it
                            // belongs to the nearest expanded ancestor.
                            if (node.IsExpanded)
                            {
                                // This cast throws if a child is not a TItemViewModel.
                                var viewModels = node.Children.Cast<TItemViewModel>();
                                var lastViewModel = viewModels.LastOrDefault();
                                if (lastViewModel != null)
                                {
                                    dragDrop.DroppedIntoCollection = node.Children;
                                    // The index points at the last existing child, and the
                                    // position AfterItem places the drop after it. With 3
                                    // children, the index is 2.
                                    dragDrop.DroppedAtIndex = node.Children.Count - 1;
                                    dragDrop.DroppedOnto = lastViewModel;
                                    dragDrop.DropPosition = DropPosition.AfterItem;

                                    // If the last child refuses, the loop goes on to the next
                                    // expanded ancestor. The drag info keeps the values of the
                                    // most recent try until it is reset below.
                                    if (lastViewModel.TryGetDragDropInfo(dragDrop))
                                    {
                                        dropTarget = lastViewModel;
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /*
             * Neither the destination view model nor its ancestors can 
             * handle the drop; also no suitable child can be found;
             * return false
             */

            dragDrop.DropPosition = DropPosition.None;
            // Clearing the operation tells the drag source that no drop is possible here.
            dragDrop.Operation = DragDropOperation.None;

            return false;

        }

        /// <summary>
        /// Each change starts its own delayed refresh, and none of them is cancelled. A burst of
        /// changes therefore runs OnSelectionChanged several times, and the equivalence check
        /// suppresses the repeated events.
        /// </summary>
        private void HandleTreeItemsSelectionChanged(object? sender, EventArgs e)
        {
            /* 
             * This method is called when the selection in the tree items changes.
             * Use a short delay to avoid multiple notifications.
             */
            Task.Run(
                async () =>
                {
                    // This waits 100 ms so that a selection change spread over several collection
                    // events settles before the selection is read.
                    await Task.Delay(100);
                    OnSelectionChanged();
                })
                .HandleFaulted(LogAspect.ViewModel_Selection);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the view model context for the tree view model.
        /// </summary>
        public new ITreeContext<TRootViewModel, TRootItem, TItemViewModel> 
            ViewModelContext => (ITreeContext<TRootViewModel, TRootItem, TItemViewModel>)base.ViewModelContext;

        /// <summary>
        /// Gets the view model context for the tree view model.
        /// </summary>
        ITreeContext ITreeViewModel.ViewModelContext => ViewModelContext;

        /// <summary>
        /// Gets the item of the root tree node.
        /// </summary>
        public TRootViewModel TreeRoot
        {
            // Every read forces the root open, so its children are always visible in the tree.
            get 
            {
                var root = _treeRoot.Value;
                root.IsExpanded = true;
                return root;
            }
        }

        /// <summary>
        /// Explicit interface implementation that returns the same lazily created root.
        /// </summary>
        ITreeRoot ITreeViewModel.TreeRoot => TreeRoot;

        /// <summary>
        /// Gets the collection of child item view models.
        /// </summary>
        public ITreeItemViewModelList TreeItems => TreeRoot.Children;

        /// <summary>
        /// Gets the sequence of selected items.
        /// </summary>
        public IReadOnlyArray<TItem> SelectedItems 
        {
            get => _selectedItems;
            // Only OnSelectionChanged and InvalidateSelection set this, so consumers see a
            // read-only snapshot.
            private set => Notifier.SetProperty(ref _selectedItems, value);
        }
        #endregion
    }
}
