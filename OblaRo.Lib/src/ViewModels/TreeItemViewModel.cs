using System.Linq;
using CommunityToolkit.Mvvm.Input;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Utils;

namespace OblaRo.ViewModels;

//----------------------------------------------------------------------------------------------
// TreeItemViewModel represents a view-model class in a tree structure.
//
// This class implements the ITreeNode behaviors and uses that interface implementation to keep the parent child
// representation for the underlying model wrapped by the view-model.
//
// This class is tied back to the model through the Item property and the view-model structure is described by the
// Children collection.
//----------------------------------------------------------------------------------------------

public abstract class TreeItemViewModel<TSelf, TItem>
    : ItemViewModelBase<TItem>, ITreeItemViewModel
    where TSelf : TreeItemViewModel<TSelf, TItem>
    where TItem : class, IEquivalence, IHierarchic
{
    /// <summary>
    /// Created on first access to Children, so nodes that are never expanded build no child list
    /// and hook none of its events.
    /// </summary>
    private readonly Lazy<ITreeItemViewModelList> _children;
    private TSelf? _parent;
    private bool _isExpanded;
    private bool _isReadOnly;
    private bool _isActive;
    private bool _autoExpand;

    #region Constructors

    protected TreeItemViewModel(ITreeContext treeContext, ITreeItemContext treeNodeContext)
        : base(treeNodeContext)
    {
        // The factory runs once, on first read of Children, and both creates the list and
        // subscribes this node to its change events, so every list a node owns is always wired.
        _children = new Lazy<ITreeItemViewModelList>(CreateChildListInternal);
        AutoLoadRoot = true;
        TreeContext = treeContext;
    }

    #endregion

    #region Abstract Methods

    protected abstract Task Reload(IExecutionStatus status);

    protected abstract Task<IReadOnlyArray<TItem>> GetChildItems(IExecutionStatus status);

    #endregion

    #region Events

    public event EventHandler? ExpandedChanging;
    public event EventHandler? ExpandedChanged;
    public event EventHandler? ExpandableChanged;

    public event EventHandler? ExpandedDescendantCollectionChanged;
    public event EventHandler? SelectedDescendantCollectionChanged;

    public event AsyncEventHandler<CollectionChangeEventArgs>? DescendantCollectionChangedAsync;
    public event AsyncEventHandler<CollectionChangeEventArgs>? ChildCollectionChangedAsync;
    public event EventHandler<CollectionChangeEventArgs>? DescendantCollectionChanged;
    public event EventHandler<CollectionChangeEventArgs>? ChildCollectionChanged;
    public event EventHandler<BringIntoViewRequestEventArgs>? BringDescendantIntoViewRequested;

    #endregion

    #region Methods

    // Invoke a Refresh with a forced rebuild
    public Task Refresh() => SyncChildNodes(true);

    public void ClearSelection() => Children.ClearSelection();

    // This has to be in TreeItemViewModel to cast to a strong tree node type
    public void SetSelection(IReadOnlyArray<ITreeNode> items) =>
        ((ITreeNodeList)Children).SetSelection(
            items.ToReadOnly<TSelf>(),
            default);

    // This will ensure the child list is cleared without forcing it to be created first if it doesn't exist.
    public virtual void ClearChildren()
    {
        if (_children.IsValueCreated)
        {
            Children.ClearAll();
        }
    }

    // We override this so we can check if our model items are equivalent rather than just the item view models.
    // This mostly helps to determine if the details of a node, not just their position in the tree changed.
    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        // Base equivalence must hold first. Beyond that, the wrapped models are compared as well,
        // so a node whose details changed counts as different even at the same position.
        if (!base.IsEquivalent(other, tolerance))
        {
            return false;
        }

        // The item must be either the same instance or have an equivalent item.
        if (other is TreeItemViewModel<TSelf, TItem> that)
        {
            var item = Item;
            if (item is not null)
            {
                // When this node has an item, the other node must have an equivalent one. If the
                // other node has none, the result is false.
                if (that.Item?.IsEquivalent(item) != true)
                {
                    return false;
                }
            }
            // Two nodes with no items are only equivalent when they are the same instance.
            if (item is null && that.Item is null && this != other)
            {
                return false;
            }
        }

        return true;
    }

    // Invokes the OnPropertyChanged method, this is needed because RelayCommands test for HasErrorsChanged and do not
    // offer a way to invoke that from outside.
    public void RaisePropertyChanged(string propertyName) => OnPropertyChanged(propertyName);

    void ITreeNode.InitializeChild(
        ITreeNode child, IHierarchic item) =>
        InitializeChild((TSelf)child, (TItem)item);

    /// <summary>
    /// Provides an overridable method that can be used to initialize a self-typed child before
    /// it is added to its parent's list.
    /// </summary>
    /// <param name="child">The self-typed child to initialize.</param>
    /// <param name="item">The item that the child should bind to.</param>
    public virtual void InitializeChild(TSelf child, TItem item)
    {
        // The child's item is set before anything else. The expansion below is applied to the
        // child.
        child.Item = item;

        // This has to be done after the item is set, or else the descendants might get collapsed.
        if (AutoExpand)
        {
            child.IsExpanded = true;
        }
    }

    /// <summary>
    /// Try and get the drag drop info
    /// </summary>
    /// <param name="dragDrop">The drag drop info</param>
    /// <returns>True if successful.</returns>
    public virtual bool TryGetDragDropInfo(DragDropInfo dragDrop) => false;

    public virtual Task AcceptDrop(IDragDropInfo dragDrop) =>
        Task.CompletedTask;

    /// <summary>
    /// Selects which model items will be the parent to the drop items and at what insertion position.
    /// </summary>
    /// <param name="dragDrop">The drag/drop information.</param>
    /// <param name="dropParent">the possible parent for the drop items</param>
    /// <param name="insertAtIndex">the insertion point</param>
    /// <returns>True when the destination parent and insert position are found</returns>
    protected bool TryGetDropParent(
        DragDropInfo dragDrop,
        out TSelf dropParent,
        out int insertAtIndex)
    {
        dropParent = default!;
        insertAtIndex = 0;

        // Confirm we have dragged onto a TreeView item
        var dragging = dragDrop.Dragging.ToReadOnlyWhereOfType< TSelf>();
        if (Root is not ITreeRootViewModel rootViewModel || dragDrop.DroppedOnto is not TSelf target)
        {
            return false;
        }

        // Drop targeting is worked out from the node that was dropped on, so this must be that
        // node.
        Guard.ReferencesAreEqual(this, target);

        var expandedItems = ((ITreeItemViewModel)rootViewModel).Children.ExpandedDescendants;

        // This variable will be set to true if we need to choose the
        // child of an expanded target instead of a child of the
        // target's parent.
        var targetIsExpandedParent = false;

        try
        {
            // Figure the most likely item to be the parent to the drop items based on our
            // 'context-sensitive' determination of where the drop happens relative to the target node.
            if (dragDrop.DropPosition.HasFlag(DropPosition.OnItem))
            {
                // If target item is expanded and we are trying to position the drop items after the
                // target item insert them into the target's children.
                targetIsExpandedParent = target.IsExpanded && dragDrop.DropPosition.HasFlag(DropPosition.AfterItem);
                if (targetIsExpandedParent)
                {
                    // The drop becomes "into the expanded target" rather than "after it", so the
                    // after-item branch below must not run for it.
                    dragDrop.DropPosition &= ~DropPosition.AfterItem;
                }

                // Into an expanded target the items go first; otherwise they are appended after
                // the target's current model children, and zero when the target has no child
                // parent.
                insertAtIndex = !targetIsExpandedParent
                    ? target.GetParentForChildItems()?.ChildCount ?? 0
                    : 0;

                if (target.CanAcceptDropInto(insertAtIndex, dragging))
                {
                    // the parent of the dragged items is the candidate parent node
                    var draggedParent = dragging.FirstOrDefault()?.Parent;
                    // When the dragged items already live under a node whose model is equivalent
                    // to the target's, that existing node becomes the drop parent, and the move is
                    // a reorder rather than a transfer.
                    if (draggedParent is not null &&
                        draggedParent.Item?.IsEquivalent(target.Item) == true)
                    {
                        dropParent = draggedParent;
                    }
                    else
                    {
                        dropParent = target;
                    }

                    dragDrop.DropPosition = DropPosition.OnItem;

                    return true;
                }

                // Drop into the item was refused, so the before/after checks below decide where
                // the drop goes.
                dragDrop.DropPosition &= ~DropPosition.OnItem;
            }

            var newParent = target.Parent;

            if (dragDrop.DropPosition.HasFlag(DropPosition.BeforeItem))
            {
                // Uses this node's index under the target's parent, which matches target because
                // of the guard above. The result is -1 when there is no parent.
                insertAtIndex = newParent?.Children.IndexOf(this) ?? -1;

                if (insertAtIndex >= 0 && newParent!.CanAcceptDropInto(insertAtIndex, dragging))
                {
                    var draggedParent = dragging?.FirstOrDefault()?.Parent;

                    // If [the parents of] the child being dragged as well as the drop target's parents are the same,
                    // then favor the parent as the target - i.e. if we're dragging between two items in the same list
                    // we want to re-order the dragged items.
                    if ((draggedParent?.Item == null && newParent?.Item == null) ||
                        (draggedParent?.Item != null && newParent?.Item != null &&
                        draggedParent.Item.IsEquivalent(newParent.Item)))
                    {
                        dropParent = draggedParent!;
                        return true;
                    }

                    // Otherwise we are dragging between different parents, so we want to drag them 'into'
                    // the new parent.
                    dropParent = newParent!;
                    return true;
                }

                // We can't accept the drop before the drop target, so treat the drop as if it targeted the parent.
                if (insertAtIndex == 0)
                {
                    var targetIndex = expandedItems.IndexOf(this);
                    if (targetIndex > 0)
                    {
                        target = (TSelf)expandedItems[targetIndex - 1];
                    }
                    else
                    {
                        target = (TSelf)target.Root;
                    }
                }
            }

            if (dragDrop.DropPosition.HasFlag(DropPosition.AfterItem))
            {
                insertAtIndex = newParent?.Children.IndexOf(this) ?? -1;

                // We have to see not only if we can drop after the target item itself, but also of if we should
                // drop 'in' the target item if it contains the correct type of children.  This helps us handle the
                // case where dragging through non-explicit drop positions seems to work better, when you're doing an
                // immediate translation from your visual position to a logical one.  To illustrate, you drag a child
                // item ever-so-slightly lower than it's parent item - you can feasibly drop it after the parent item,
                // until it crosses over to hovering on the parent item. By improving how we consider these edge cases
                // we can drop it in the location that we expected (i.e. after the parent), or make the proper
                // repositioning based on another translated location (i.e. into the parent if we detect the user
                // is hovering on the parent).
                if (insertAtIndex == newParent!.ChildCount - 1 &&
                    newParent.CanAcceptDropInto(insertAtIndex, dragging))
                {
                    // If the target item is expanded, drop the item after it into it.
                    if (targetIsExpandedParent)
                    {
                        dropParent = newParent;
                        // When dropping into the expanded target, the items are appended after its
                        // existing children.
                        dragDrop.DroppedAtIndex = dropParent.ChildCount;
                        return true;
                    }

                    // After the last child means one past its index. Example: with 4 children the
                    // target sits at 3 and insertion is at 4.
                    insertAtIndex += 1;
                    var newParentOfItemsToDrop = dragging?.FirstOrDefault()?.Parent;
                    var itemParentModel = newParentOfItemsToDrop?.Item;
                    var targetParentModel = newParent?.Item;
                    if ((itemParentModel is null && targetParentModel is null) ||
                        (itemParentModel is not null && targetParentModel is not null &&
                        itemParentModel.IsEquivalent(targetParentModel)))
                    {
                        // At the top level an expanded target's visible children come before the
                        // drop point, so the flat drop index is pushed past them.
                        if (itemParentModel is null && target.IsExpanded)
                        {
                            dragDrop.DroppedAtIndex += target.ChildCount;
                        }

                        dropParent = newParentOfItemsToDrop!;
                        return true;
                    }

                    dropParent = newParent!;
                    return true;
                }

                // Otherwise, leave the code to fall through.
            }

            // If all else fails, try to drag and drop into the target's parent, at the target's index.  However,
            // we must make sure the target's parent is actually contained in the set of visible nodes, at least
            // when we need to insert the new items at the end of the expanded list - because otherwise we can't drop
            // items in to the end of the list!
            var targetParent = newParent;
            insertAtIndex = targetParent?.Children.IndexOf(this) ?? -1;
            // The walk-up fallback only applies to a node that is last both in its parent and in
            // the flattened expanded list. Anywhere else the drop is refused.
            if ((insertAtIndex >= 0 && insertAtIndex < targetParent?.ChildCount - 1) ||
               expandedItems.IndexOf(this) < expandedItems.Count - 1)
            {
                return false;
            }

            // Climbs the ancestors and tries to insert just after each one in turn, so a drop
            // below the last visible node can land at the end of any enclosing level.
            while (targetParent is not null)
            {
                var children = targetParent.Children;
                insertAtIndex = children.IndexOf(target) + 1;
                if (targetParent.CanAcceptDropInto(insertAtIndex, dragging))
                {
                    var newParentOfItemsToDrop = dragging?.FirstOrDefault()?.Parent;
                    var itemParentModel = newParentOfItemsToDrop?.Item;
                    var targetParentModel = targetParent.Item;
                    if ((itemParentModel is null && targetParentModel is null) ||
                        (itemParentModel is not null && targetParentModel is not null && itemParentModel.IsEquivalent(targetParentModel)))
                    {
                        dropParent = newParentOfItemsToDrop!;
                        return true;
                    }

                    dropParent = targetParent;
                    return true;
                }

                target = targetParent;
                targetParent = target.Parent;
            }

            return false;
        }
        finally
        {
            // Runs on every exit path, including failed lookups. For a reorder inside the same
            // list, each dragged item that sits before the insertion point is removed first, so
            // the index moves down by one per item. Example: inserting at 5 while dragging items
            // at 1 and 3 gives 3.
            if (dropParent is not null &&
                dropParent.Children == dragDrop.DraggedFromCollection &&
                dragDrop.Operation == DragDropOperation.Reorder)
            {
                // Compared against the index as it stood on entry, so lowering insertAtIndex
                // inside the loop does not change which dragged items are counted.
                var idx = insertAtIndex;
                foreach (var d in dragging)
                {
                    if (dropParent.Children.IndexOf(d) < idx)
                    {
                        insertAtIndex--;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Determine if the current node should allow items to be dropped into it at the specified index.
    /// </summary>
    /// <param name="dropAtIndex">Index to be dropped</param>
    /// <param name="dropped">The dropped item</param>
    /// <returns>True if this node can accept the drop.</returns>
    protected virtual bool CanAcceptDropInto(
        int dropAtIndex, IReadOnlyArray dropped)
    {
        var viewModelDropped = dropped.ToReadOnlyWhereOfType<TSelf>();

        // Confirm we aren't dropping an item onto itself.
        if (viewModelDropped!.Any(n => n.Item?.IsEquivalent(Item) ?? false))
        {
            return false;
        }

        // Parents without a model are left out, and duplicates are removed, so the count reflects
        // distinct model parents.
        var parents = viewModelDropped
            .Select(a => a.Parent)
            .Where(a => a?.Item is not null)
            .Distinct()
            .ToReadOnly();

        // We don't want to allow the drag/drop to occur if we're
        // dropping items into the header of the virtual drop root,
        // because that creates the possibility for too many calculation errors
        // at this time.  Plus it really shouldn't impact anything right
        // now anyway (under normal circumstances)
        if (parents.Count == 1 &&
            !ReferenceEquals(parents[0], Parent) &&
            HierarchicalExtensions.FindAncestors<ITreeItemViewModel>((IHasParent)this).Any(a => a.Item.TryCheckEquivalence(parents[0], out var match) && match))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Children are included in a notification suspension only if the list already exists, so
    /// suspending never forces the list to be created.
    /// </summary>
    protected override IEnumerable<NotifySuspensionScope> PropagateSuspension()
    {
        if (_children.IsValueCreated)
        {
            return base.PropagateSuspension()
                .Append(((INotify)Children).BeginNotifySuspensionScope(true));
        }
        else
        {
            return base.PropagateSuspension();
        }
    }

    /// <summary>
    /// Auto-populates the node's child collection for un-populated root nodes if
    /// it isn't expanded, and makes sure the child collection is synchronized
    /// with the appropriate child collection of its underlying model.
    /// </summary>
    /// <param name="rebuild">Forces a rebuild of child collection rather
    /// than a sync.  Otherwise, this method will attempt to determine if
    /// a rebuild is needed before doing any work.</param>
    /// <param name="autoExpand">True if the children should be expanded
    /// automatically.</param>
    protected async Task SyncChildNodes(bool rebuild = false, bool autoExpand = false)
    {
        // A collapsed node loads nothing unless auto-expand is requested, and that request always
        // forces a rebuild.
        if (!IsExpanded)
        {
            if (!autoExpand)
            {
                return;
            }

            rebuild = true;
        }

        // A node that cannot have children drops any it already holds.
        if (!HasChildren)
        {
            Children.ClearAll();
            return;
        }

        var origParent = GetParentForChildItems();
        // Rebuilds when the model reports children but none are shown, or when the model count and
        // the view-model count disagree.
        var isEmptyRoot = origParent?.HasChildren == true &&
            (origParent.ChildCount == 0 || origParent.ChildCount != Children.Count);

        // HACK: We need to circumvent specific design patters in order to allow creation of the root
        // historically, but we still want to keep the code clean for other situations.
        var emptyRootHackApplies = origParent is null &&
            Children.Count == 0;
        if ((AutoLoadRoot && emptyRootHackApplies) || isEmptyRoot)
        {
            rebuild = true;
        }

        // A sync that is not a rebuild does nothing here; the actual work happens in Reload.
        if (!rebuild || IsChildrenLoading)
        {
            return;
        }

        var ownsLoad = false;

        try
        {
            // Checked again under the lock so that two concurrent calls cannot both start a load.
            // The flag is set while the lock is held.
            using (var @lock = TimedLocker.Lock(SyncLock))
            {
                if (IsChildrenLoading)
                {
                    return;
                }
                IsChildrenLoading = true;
                ownsLoad = true;
            }

            if (Root is null)
            {
                return;
            }

            // Force expansion of 'auto expanded' nodes because that flag allows it to happen
            // This also ensures an edit in progress still shows the children being processed properly
            IsExpanded = true;

            using var operation = TreeContext.LoadOp.CreateToken();
            // Cancellation is swallowed silently. Other failures are logged and not rethrown, and
            // the loading flag is always cleared, including on the early return when there is no
            // root.
            await operation.Run(Reload);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.ViewModel_Hierarchy);
        }
        finally
        {
            if (ownsLoad)
            {
                IsChildrenLoading = false;
            }
        }
    }

    protected virtual ITreeItemViewModelList CreateChildList() =>
        new TreeItemViewModelList<TSelf, TItem>((TSelf)this);

    protected virtual void InitializeChildList(
        ITreeItemViewModelList childList)
    {
        childList.ItemsChanged += HandleChildCollectionChanged;

        childList.DescendantCollectionChanged += HandleDescendantCollectionChanged;
        childList.SelectedDescendantCollectionChanged += HandleDescendantSelectionChanged;
        childList.ExpandedDescendantCollectionChanged += HandleDescendantsExpandedChanged;
        childList.BringDescendantIntoViewRequested += HandleDescendantBringIntoViewRequested;
    }

    protected override void BindItem(TItem item)
    {
        base.BindItem(item);

        // A node counts as active only while it is bound to an item.
        IsActive = true;

        if (item is ITreeNodeItemPlaceholder placeholder)
        {
            IsSelectable = false;
        }

        // Listens to the model's child collection so that model-side changes reach
        // OnItemChildCollectionChanged. UnbindItem unhooks the same parent, so
        // GetParentForChildItems must return the same object for the same item.
        var parent = GetParentForChildItems(item);
        if (parent is not null)
        {
            parent.ChildCollectionChanged += HandleItemChildCollectionChanged;
        }
    }

    protected override void UnbindItem(TItem item)
    {
        // Deactivated before the base unbinds, and the children are cleared last without creating
        // the list.
        IsActive = false;

        base.UnbindItem(item);

        var parent = GetParentForChildItems(item);
        if (parent is not null)
        {
            parent.ChildCollectionChanged -= HandleItemChildCollectionChanged;
        }

        ClearChildren();
    }

    public IParent? GetParentForChildItems() => GetParentForChildItems(Item);

    protected virtual IParent? GetParentForChildItems(TItem item) =>
        item as IParent;

    protected virtual void BindParent(TSelf parent)
    {
    }

    protected virtual void UnbindParent(TSelf parent)
    {
    }

    protected override void OnItemChanged()
    {
        base.OnItemChanged();
        // A new item always rebuilds the children. The task is not awaited, and faults are logged.
        SyncChildNodes(true).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    protected virtual void OnParentChanged()
    {
        // Re-parenting only syncs expanded nodes that are still attached to a parent.
        if (!IsExpanded || Parent is null)
        {
            return;
        }

        SyncChildNodes().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    protected virtual void OnExpandedChanged()
    {
        SyncChildNodes(false).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    protected virtual void OnExpandableChanged()
    {
        Notifier.RaiseEvent(ExpandableChanged, false);
        OnPropertyChanged(nameof(IsExpandable));
    }

    protected virtual Task OnItemChildCollectionChanged(ICollectionChanges changes) =>
        Task.CompletedTask;

    protected virtual void OnChildCollectionChanged(ICollectionChanges changes)
    {
        // Every added entry is cast to this node type. Added nodes that were already expanded get
        // their children synced.
        foreach (TreeItemViewModel<TSelf, TItem> node in changes.Added)
        {
            Guard.IsNotNull(node);
            if (node.IsExpanded)
            {
                node.OnExpandedChanged();
            }
        }
    }

    #endregion

    #region Private Methods

    private ITreeItemViewModelList CreateChildListInternal()
    {
        var childList = CreateChildList();
        InitializeChildList(childList);
        return childList;
    }

    private void HandleItemChildCollectionChanged(object? sender, CollectionChangeEventArgs e) =>
        OnItemChildCollectionChanged(e.Changes)
        .HandleFaulted(LogAspect.ViewModel_Hierarchy);


    private void HandleChildCollectionChanged(
        object? sender, CollectionChangeEventArgs e)
    {
        try
        {
            OnChildCollectionChanged(e.Changes);

            // Each listener receives a fresh args object that wraps the same change set.
            // Exceptions from handlers are logged and never reach the child list.
            var clone = new CollectionChangeEventArgs(e.Changes);
            Notifier.RaiseEvent(
                ChildCollectionChanged, clone);
            Notifier.RaiseEvent(
                ChildCollectionChangedAsync, clone);
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.ViewModel_Hierarchy);
        }
    }

    private void HandleDescendantCollectionChanged(object? sender, CollectionChangeEventArgs<ITreeNode> e)
    {
        var clone = new CollectionChangeEventArgs(e.Changes);
        Notifier.RaiseEvent(DescendantCollectionChanged!, clone);
        Notifier.RaiseEvent(DescendantCollectionChangedAsync!, clone);
    }

    private void HandleDescendantBringIntoViewRequested(
        object? sender, BringIntoViewRequestEventArgs e) =>
        Notifier.RaiseEvent(
            BringDescendantIntoViewRequested, e);

    private void HandleDescendantSelectionChanged(object? sender, EventArgs e) =>
        Notifier.RaiseEvent(SelectedDescendantCollectionChanged);

    private void HandleDescendantsExpandedChanged(object? sender, EventArgs e) =>
        Notifier.RaiseEvent(ExpandedDescendantCollectionChanged);

    #endregion

    #region Public Properties

    /// <summary>
    /// Indicates whether this node has instantiated its children or not.
    /// </summary>
    protected bool IsChildListCreated => _children.IsValueCreated;

    public new ITreeItemContext ViewModelContext => (ITreeItemContext)base.ViewModelContext;

    public ITreeContext TreeContext { get; }

    /// <summary>
    /// A root is its own root. Otherwise SingleOrDefault throws when more than one ancestor is a
    /// root.
    /// </summary>
    public ITreeRootViewModel? Root => (this as ITreeRootViewModel) ??
        HierarchicalExtensions.FindAncestors<ITreeRootViewModel>((IHasParent)this).SingleOrDefault();

    public TSelf? Parent
    {
        get => _parent;
        set
        {
            // Unbinding and binding run only when the value actually changes. The old parent is
            // unbound before the new one is bound.
            if (!Notifier.SetProperty(ref _parent, value, out var previousParent))
            {
                return;
            }

            if (previousParent is not null)
            {
                UnbindParent(previousParent);
            }

            if (value is not null)
            {
                BindParent(value);
            }

            OnParentChanged();

            // Level is derived from Parent, so it has to be raised again whenever the parent
            // changes.
            OnPropertyChanged(nameof(Level));
            OnPropertyChanged(nameof(Parent));
        }
    }

    OblaRo.Models.ITreeRoot? OblaRo.Models.ITreeNode.Root => Root;

    public ITreeItemViewModelList Children => _children.Value;

    /// <summary>
    /// Returns empty without building the list when the node has no children or the list was never
    /// created.
    /// </summary>
    IReadOnlyArray<IChild> IHasChildren.Children =>
        HasChildren && IsChildListCreated ?
        Children.ReadOnly : ReadOnlyArray<IChild>.Empty;

    ITreeItemViewModel? ITreeItemViewModel.Parent => Parent;

    public int ChildCount
    {
        get
        {
            // Reports zero instead of forcing the child list to be created.
            if (!IsChildListCreated)
            {
                return 0;
            }
            return Children.Count;
        }
    }

    // A flag used to indicate whether the root is suppose to automatically load
    // its children if they do not exist or not.
    public bool AutoLoadRoot { get; protected set; }

    // A flag used to indicate whether the node's children should all be expanded when they are loaded.
    public bool AutoExpand
    {
        get => _autoExpand;
        set
        {
            if (!Notifier.SetProperty(ref _autoExpand, value))
            {
                return;
            }

            // Turning AutoExpand on expands this node right away. Turning it off never collapses
            // it.
            if (value)
            {
                // This forces the IsExpanded to set to true to ensure the item gets updated
                IsExpanded = true;
            }

            OnPropertyChanged(nameof(AutoExpand));
        }
    }

    // Whether or not the view model is loading its children.
    public bool IsChildrenLoading { get; private set; }

    /// <summary>
    /// A parentless node is at level -1, so its children are at 0 and grandchildren at 1.
    /// </summary>
    public virtual int Level => (Parent?.Level ?? -2) + 1;

    public bool IsReadOnly
    {
        get => _isReadOnly;
        protected set => Notifier.SetProperty(ref _isReadOnly, value);
    }

    // Each node has the ability to expand children, if they exist.
    public virtual bool IsExpandable => (GetParentForChildItems()?.HasChildren ?? false) ||
        this is ITreeRoot;

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Can't expand in some scenarios
            if (value && !IsExpandable)
            {
                return;
            }

            if (!Notifier.SetProperty(ref _isExpanded, value, out _))
            {
                return;
            }

            // ExpandedChanging fires after the field is already updated and before the sync
            // starts, so handlers already see the new value.
            Notifier.RaiseEvent(ExpandedChanging);
            OnExpandedChanged();
            Notifier.RaiseEvent(ExpandedChanged);
            OnPropertyChanged(nameof(IsExpanded));
        }
    }

    // Whether or not the adapter can be actively managed for TreeViewItems.
    public bool IsActive
    {
        get => _isActive;
        protected set => Notifier.SetProperty(ref _isActive, value);
    }

    public IReadOnlyArray<ITreeNode> ReadOnlyChildren => HasChildren && IsChildListCreated ?
        Children.ReadOnly : ReadOnlyArray<ITreeNode>.Empty;

    public IReadOnlyArray<ITreeNode> Descendants => HasChildren && IsChildListCreated ?
        Children.Descendants : ReadOnlyArray<ITreeNode>.Empty;

    // We support expanding at all times if we may have children.
    public bool HasChildren => IsExpandable;

    bool IHierarchic.HasParent => Parent is not null;

    IHierarchic OblaRo.Models.ITreeNode.Item => Item!;
    IHierarchic ITreeItemViewModel.Item => Item!;

    IReadOnlyArray<ITreeNode> IParent<ITreeNode>.Children => ReadOnlyChildren;

    ITreeNodeList OblaRo.Models.ITreeNode.Children => Children;

    ITreeNode? IChild<ITreeNode>.Parent
    {
        get => Parent;
        set => Parent = (TSelf?)value;
    }

    IParent? IHasParent.Parent => Parent;

    IParent? IChild.Parent
    {
        get => Parent;
        set => Parent = (TSelf?)value;
    }

    IReadOnlyArray<IChild> IHasDescendants.Descendants => Descendants;

    #endregion
}
