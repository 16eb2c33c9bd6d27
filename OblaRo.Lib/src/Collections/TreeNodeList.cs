/*
 * Keeps a list of TItem items and a matching list of TTreeNode child nodes under one owner node,
 * with the node at each index built for the item at that index. Add, insert, remove and replace
 * calls change the items list under SyncRoot and then call RebuildChildNodes, either directly or
 * throttled. The rebuild reuses a node whose Item is the same reference at the same index and
 * creates the rest through CreateChild and InitializeChild. Selected and expanded descendants are
 * cached and cleared when child nodes raise change events; this list subscribes to those events as
 * nodes arrive and unsubscribes as they leave, then raises its own events.
 */
using OblaRo.Extensions;
using OblaRo.Data;
using OblaRo.Diagnostics;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Collections;

/// <summary>
/// Abstract; a subclass supplies CreateChild, and it can reshape selection through FilterSelection
/// or swap the items list through CreateItemsList.
/// </summary>
public abstract class TreeNodeList<TTreeNode, TItem> : DescendantList<ITreeNode, TTreeNode, ITreeNode>,
    ITreeNodeList where TTreeNode : class, ITreeNode
    where TItem : class, IEquivalence, IHierarchic
{
    /// <summary>
    /// Lazy, so the virtual CreateItemsList runs on first use instead of inside this constructor,
    /// after any subclass constructor has finished.
    /// </summary>
    private readonly Lazy<IObservableList<TItem>> _itemsList;
    /// <summary>
    /// Null means stale: the next read of ExpandedDescendants recomputes it and stores the result.
    /// </summary>
    private IReadOnlyArray<TTreeNode>? _expandedDescendants;
    /// <summary>
    /// Null means stale: the next read of SelectedDescendants recomputes it and stores the result.
    /// </summary>
    private IReadOnlyArray<TTreeNode>? _selectedDescendants;

    public event EventHandler? ExpandedDescendantCollectionChanged;
    public event EventHandler? SelectedDescendantCollectionChanged;
    public event EventHandler<BringIntoViewRequestEventArgs>? BringDescendantIntoViewRequested;

    protected abstract TTreeNode CreateChild(TItem item);

    /// <summary>
    /// Create an instance of <see cref="TreeNodeList{TTreeNode,TItem}" />
    /// </summary>
    protected TreeNodeList(ITreeNode owner) : base(owner)
    {
        _itemsList = new Lazy<IObservableList<TItem>>(CreateItemsList);

        // Starting empty instead of null lets the first reads return nothing without computing,
        // until a change clears the cache.
        _expandedDescendants = ReadOnlyArray<TTreeNode>.Empty;
        _selectedDescendants = ReadOnlyArray<TTreeNode>.Empty;

        // Lets expansion of the owner raise the expanded-descendant change for this list.
        Owner.ExpandedChanged += HandleOwnerExpandedChanged;
    }

    protected IObservableList<TItem> ItemsInternal => _itemsList.Value;

    public new ITreeNode Owner => base.Owner!;

    /// <summary>
    /// Remove all existing nodes, and replace with those from the items
    /// </summary>
    /// <param name="items">The new items to replace existing nodes</param>
    /// <param name="status">The status reporting and cancellation for the operation</param>
    /// <returns>True if the items were set, false if no changes were made</returns>
    public bool SetItems(IReadOnlyArray<TItem> items, IExecutionStatus status)
    {
        using (TimedLocker.Lock(SyncRoot))
        {
            // Only the item swap is locked. When the inner SetItems reports no change, the method
            // returns false and skips the rebuild.
            if (!((IIndexedList<TItem>)ItemsInternal).SetItems(items))
                return false;
        }

        // Runs synchronously with the caller's status, so nodes match the new items when this
        // returns, unless the rebuild's final reference check finds the items list changed
        // meanwhile.
        RebuildChildNodes(status);

        return true;
    }

    /// <summary>
    /// Reading the count may first compute the SelectedDescendants cache.
    /// </summary>
    public bool HasSingleSelection => SelectedDescendants.Count == 1;
    public bool HasSelection => SelectedDescendants.Count > 0;

    public bool TryInsertItems(int index, IReadOnlyArray<TItem> items)
    {
        return TryAddTreeNodeItemsInternal(items, index);
    }

    public virtual bool TryAddItems(IReadOnlyArray<TItem> items)
    {
        return TryAddTreeNodeItemsInternal(items);
    }

    /// <summary>
    /// Removes the items equivalent to the given ones and rebuilds the child nodes.
    /// </summary>
    /// <returns>True if any item was removed, otherwise false</returns>
    public virtual bool TryRemoveItems(IReadOnlyArray<TItem> items)
    {
        // An empty request returns false before taking the lock.
        if (items.Count == 0)
            return false;

        using (TimedLocker.Lock(SyncRoot))
        {
            // Matched by equivalence, as TryAddItems matches the items it skips.
            if (ItemsInternal.RemoveAll(i => items.ContainsEquivalent(i)) == 0)
                return false;
        }

        // Not awaited, so this returns true before the child nodes reflect the removal.
        RebuildChildNodesThrottled();

        return true;
    }

    /// <summary>
    /// Get all the items that match the items provided
    /// </summary>
    /// <param name="items">The items to match</param>
    /// <returns>The matching items</returns>
    public IReadOnlyArray<TTreeNode> FindByItems(IReadOnlyArray<TItem> items)
    {
        using (TimedLocker.Lock(SyncRoot))
        {
            // Each requested item may match several indices, and Distinct drops repeats. Order
            // follows the input: with items [a, b] held and [b, a] requested, the indices are [1,
            // 0].
            var indices = items.SelectMany(r => ItemsInternal.IndicesOf(r)).Distinct()
                .ToList();

            var nodes = new List<TTreeNode>(indices.Count);

            foreach (var index in indices)
                nodes.Add(ReadOnly[index]);

            return ReadOnlyArray.AsReadOnlyArray(nodes);
        }
    }

    /// <summary>
    /// Clears all nodes and items
    /// </summary>
    public virtual void ClearAll()
    {
        using (TimedLocker.Lock(SyncRoot))
        {
            // Grandchildren are cleared first, then this list's nodes, then the items, all under
            // the same lock.
            foreach (var node in ReadOnly) node.ClearChildren();

            Clear();
            ItemsInternal.Clear();
        }
    }

    public virtual bool SetSelection(string searchText,
        CancellationToken token = default)
    {
        // The base list has no text search, so it never selects anything here.
        return false;
    }

    void ITreeNodeList.SetSelection(IReadOnlyArray<ITreeNode> items,
        CancellationToken token)
    {
        // Nodes that are not TTreeNode are dropped before selecting.
        SetSelection(ReadOnlyArray.ToReadOnly(items.OfType<TTreeNode>()), token);
    }

    /// <summary>
    /// Modifies the selection state of <see cref="ITreeNode" /> instances contained in the <see cref="TreeNodeList{TTreeNode,TItem}" />
    /// </summary>
    /// <param name="items">The nodes to select</param>
    /// <param name="token">The cancellation object</param>
    public void SetSelection(IReadOnlyArray<TTreeNode> items,
        CancellationToken token = default)
    {
        // A list with no child nodes returns without touching any selection.
        if (ReadOnly.Count == 0)
            return;

        token.ThrowIfCancellationRequested();

        var selection = FilterSelection(items);

        // Deselects every node under the owner that is currently selected, plus the cached
        // selection, minus the new selection. For example, with {A, B} selected and {B, C}
        // requested, only A is deselected, and B is set to true again.
        var deselect = ReadOnlyArray.ToReadOnly(Owner.FindDescendants<TTreeNode>(
            n => n.IsSelected).Concat(SelectedDescendants).Distinct().Except(selection));


        if (selection.Count == 0 && deselect.Count == 0)
            return;

        // Collects the distinct parents of every affected node, so each parent's list can refresh
        // its selection cache after the change.
        var owners = ReadOnlyArray.ToReadOnly(ReadOnlyArray.Concat(selection, deselect).Select(n => n.Parent)
            .WhereNotNull()
            .Distinct());

        // Suspends notifications on the parents and on both node sets while IsSelected changes, so
        // they are batched until the scopes close.
        using (owners.BeginNotifySuspensionScopeOnEach())
        using (selection.BeginNotifySuspensionScopeOnEach())
        using (deselect.BeginNotifySuspensionScopeOnEach())
        {
            token.ThrowIfCancellationRequested();

            foreach (var node in deselect)
                node.IsSelected = false;

            foreach (var node in selection)
                node.IsSelected = true;
        }

        token.ThrowIfCancellationRequested();

        foreach (var owner in owners)
            (owner.Children as TreeNodeList<TTreeNode, TItem>)?
                .OnSelectedDescendantCollectionChanged();
    }

    public void ClearSelection()
    {
        // An empty selection deselects every selected node under the owner.
        SetSelection(ReadOnlyArray<TTreeNode>.Empty);
    }

    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        // Compares only the node sequences, not the items.
        return other is TreeNodeList<TTreeNode, TItem> otherList &&
               ReadOnly.IsSequenceEquivalent(otherList.ReadOnly, tolerance);
    }

    /// <summary>
    /// Modify what nodes should be considered selected when the selection is set
    /// </summary>
    /// <param name="selected">The nodes to filter down</param>
    /// <returns>The filtered nodes</returns>
    protected virtual IReadOnlyArray<TTreeNode> FilterSelection(IReadOnlyArray<TTreeNode> selected)
    {
        return selected;
    }

    protected Task RebuildChildNodesThrottled()
    {
        // Add and remove paths call this without awaiting it.
        return Notifier.InvokeThrottled(RebuildChildNodes, 250);
    }

    protected void RebuildChildNodes()
    {
        RebuildChildNodes(ExecutionStatus.None);
    }

    protected virtual void RebuildChildNodes(IExecutionStatus status)
    {
        // The timer marks each phase; the finally block stops it even when cancellation throws.
        var timer = PerformanceTimer.StartNew();

        try
        {
            // Snapshots the items; the same reference is checked again before the nodes are
            // committed.
            var items = ItemsInternal.ReadOnly;
            var children = ReadOnly;

            if (items.Count == 0)
            {
                // With no items, ClearAll also clears grandchildren and the already-empty items
                // list.
                ClearAll();

                timer.Mark("Cleared nodes and done");

                return;
            }

            status.ThrowIfCancellationRequested();

            var nodes = new TTreeNode[items.Count];
            // Take drops trailing nodes beyond the item count; a shorter node list leaves null
            // slots to fill.
            var existingChildren = children.Take(items.Count).ToArray();

            timer.Mark("Found existing nodes");

            existingChildren.CopyTo(nodes, 0);

            timer.Mark("Copied existing nodes");

            var createdTimer = PerformanceTimer.Create(false, timer.Name + " (new nodes)");

            for (var index = 0; index < items.Count; index++)
            {
                status.ThrowIfCancellationRequested();

                var node = nodes[index];

                var currentItem = items[index];

                // Matches by reference, not equivalence. With items [a, b, c] and nodes [na, nx]:
                // na is kept, nx is replaced by a new node for b, and a new node is made for c.
                if (node == null || !ReferenceEquals(node.Item, currentItem))
                {
                    createdTimer.Start();

                    nodes[index] = CreateChildInternal(currentItem);

                    createdTimer.Stop();

                    // Progress advances only when a node is created. If only the last of ten is
                    // new, progress jumps straight to 10 of 10.
                    status.SetPercentComplete(index + 1, items.Count);
                }
            }

            createdTimer.MarkAccumulated();

            timer.Mark("Created additional nodes");

            status.ThrowIfCancellationRequested();

            var newArray = ReadOnlyArray.ToReadOnly(nodes);

            using (TimedLocker.Lock(SyncRoot))
            {
                // Commits only if the items list is still the snapshotted instance; otherwise the
                // rebuilt nodes are discarded.
                if (ReferenceEquals(items, ItemsInternal.ReadOnly))
                    base.SetItems(newArray, status.CancellationToken);
            }

            timer.Mark("Added nodes for items");
        }
        finally
        {
            timer.Stop();
        }
    }

    protected virtual void InitializeChild(TTreeNode child, TItem item)
    {
        // By default, initialization is delegated to the owner node.
        Owner.InitializeChild(child, item);
    }

    /// <summary>
    /// Called internally to create the items for the collection. Override this method
    /// if you want to do something other than create an instance of <see cref="ObservableList{TItem}" />
    /// </summary>
    /// <returns>The new list to use</returns>
    protected virtual IObservableList<TItem> CreateItemsList()
    {
        return new ObservableList<TItem>();
    }

    protected virtual void OnSorterChanged()
    {
        var sorter = Sorter;

        // A null Sorter leaves the current order unchanged.
        if (sorter is not null)
            Sort(sorter);
    }

    protected virtual void OnOwnerExpandedChanged()
    {
        // Only an expanded owner raises the change here; collapsing raises nothing from this
        // method.
        if (Owner?.IsExpanded ?? true)
            OnExpandedDescendantCollectionChanged();
    }

    protected virtual void OnSelectedDescendantCollectionChanged()
    {
        // The cache is cleared before raising, so handlers that read SelectedDescendants get a
        // recomputed array.
        _selectedDescendants = null;

        Notifier.RaiseEvent(SelectedDescendantCollectionChanged);

        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(HasSingleSelection));
        OnPropertyChanged(nameof(SelectedDescendants));
    }

    protected virtual void OnExpandedDescendantCollectionChanged()
    {
        _expandedDescendants = null;

        Notifier.RaiseEvent(ExpandedDescendantCollectionChanged);

        OnPropertyChanged(nameof(ExpandedDescendants));
    }

    protected override void OnEndChangingOverride(ICollectionChanges<TTreeNode> changes)
    {
        base.OnEndChangingOverride(changes);

        // After a batch of node changes, the expanded change is raised only if the owner is
        // expanded, while the selected and descendant changes are always raised.
        if (Owner?.IsExpanded ?? true)
            OnExpandedDescendantCollectionChanged();

        OnSelectedDescendantCollectionChanged();
        OnDescendantCollectionChanged(changes);
    }

    protected override void OnCollectionChangedOverride(ICollectionChanges<TTreeNode> changes)
    {
        // Null entries are rejected before any handler is attached or detached.
        Guard.DoesNotContainNull(changes.Added, nameof(changes.Added));
        Guard.DoesNotContainNull(changes.Removed, nameof(changes.Removed));
        Guard.DoesNotContainNull(changes.IndexChanged, nameof(changes.IndexChanged));

        // Added nodes feed their change events into this list's caches and events. Removed nodes
        // are detached so they no longer raise into this list.
        foreach (var node in changes.Added)
        {
            node.BringIntoViewRequested += HandleItemBringIntoViewRequested;
            // A node's own requests and its descendants' requests are both re-raised as
            // BringDescendantIntoViewRequested with the same arguments.
            node.BringDescendantIntoViewRequested += HandleItemBringIntoViewRequested;
            node.ExpandedChanged += HandleItemExpandedChanged;
            node.ExpandedDescendantCollectionChanged +=
                HandleItemExpandedDescendantCollectionChanged;
            node.SelectedDescendantCollectionChanged +=
                HandleItemSelectedDescendantCollectionChanged;
        }

        foreach (var node in changes.Removed)
        {
            node.BringIntoViewRequested -= HandleItemBringIntoViewRequested;
            node.BringDescendantIntoViewRequested -= HandleItemBringIntoViewRequested;
            node.ExpandedChanged -= HandleItemExpandedChanged;
            node.ExpandedDescendantCollectionChanged -=
                HandleItemExpandedDescendantCollectionChanged;
            node.SelectedDescendantCollectionChanged -=
                HandleItemSelectedDescendantCollectionChanged;
        }

        base.OnCollectionChangedOverride(changes);
    }

    /// <summary>
    /// Common method that handles adding items to the actual <see cref="IObservableList"/>
    /// and rebuilding the child nodes
    /// </summary>
    /// <param name="items">The items to add</param>
    /// <param name="atIndex">The index to insert the items, or null to add them at the end</param>
    /// <returns>True if the items were added, otherwise false</returns>
    private bool TryAddTreeNodeItemsInternal(IReadOnlyArray<TItem> items, int? atIndex = null)
    {
        if (items.Count == 0)
            return false;

        using (TimedLocker.Lock(SyncRoot))
        {
            // A null index appends at the end.
            var index = atIndex ?? Items.Count;

            var owner = Owner;

            // A missing owner or an index outside 0 to Items.Count returns false with nothing
            // inserted.
            if (owner is null || !index.IsBetween(0, Items.Count))
                return false;

            // Items equivalent to one already held by a child node are skipped. For example, with
            // a child for a and incoming [a', b] where a' is equivalent to a, only b is inserted.
            var existing =
                owner.FindChildren<TTreeNode>(r => items.ContainsEquivalent(r.Item))
                    .Select(r => r.Item);

            var filterItems = ReadOnlyArray.ToReadOnly(
                items.Where(r => !existing.ContainsEquivalent(r)).ToArray(items.Count));

            if (!ItemsInternal.InsertRange(index, filterItems))
                return false;
        }

        // note: potential for multiple rebuild nodes calls
        RebuildChildNodesThrottled();

        return true;
    }

    private TTreeNode CreateChildInternal(TItem item)
    {
        // Every new node goes through CreateChild and then InitializeChild.
        var node = CreateChild(item);

        InitializeChild(node, item);

        return node;
    }

    private IReadOnlyArray<TTreeNode> GetExpandedDescendants()
    {
        // A collapsed owner shows no descendants.
        if (Owner?.IsExpanded == false)
            return ReadOnlyArray<TTreeNode>.Empty;

        var children = ReadOnly;

        if (children.All(r => !r.IsExpanded))
            return children;

        // Builds a depth-first visible list: each child is followed by its own expanded
        // descendants. For example, A expanded with children A1 and A2, then B, gives [A, A1, A2,
        // B].
        var list = new List<TTreeNode>(children.Count + 1);

        foreach (var child in children)
        {
            list.Add(child);

            if (child.IsExpanded)
                list.AddRange(ReadOnlyArray.ToReadOnly<TTreeNode>(child.Children.ExpandedDescendants));
        }

        return ReadOnlyArray.AsReadOnlyArray(list);
    }

    private IReadOnlyArray<TTreeNode> GetSelectedDescendants()
    {
        var children = ReadOnly;

        // Slot 0 holds the selected direct children, and each later slot holds one child's
        // selected descendants. This is not depth-first: with A selected and B's child B1
        // selected, the result is [A, B1], and a selected grandchild always follows every selected
        // direct child.
        var allChildren = new IReadOnlyArray<TTreeNode>[children.Count + 1];

        allChildren[0] = ReadOnlyArray.ToReadOnly(
            children.Where(i => i.IsSelected));

        var index = 1;

        foreach (var child in children)
        {
            allChildren[index] = child.ChildCount > 0 ?
                ReadOnlyArray.ToReadOnly<TTreeNode>(child.Children.SelectedDescendants) :
                ReadOnlyArray<TTreeNode>.Empty;

            index++;
        }

        return new CompositeReadOnlyArray<TTreeNode>(allChildren);
    }

    private void HandleOwnerExpandedChanged(object? sender, EventArgs e)
    {
        OnOwnerExpandedChanged();
    }

    private void HandleItemExpandedDescendantCollectionChanged(object? sender, EventArgs e)
    {
        OnExpandedDescendantCollectionChanged();
    }

    private void HandleItemExpandedChanged(object? sender, EventArgs e)
    {
        // this need only apply if the node has children
        if (((TTreeNode)sender!).ChildCount > 0)
            OnExpandedDescendantCollectionChanged();
    }

    private void HandleItemSelectedDescendantCollectionChanged(object? sender, EventArgs e)
    {
        OnSelectedDescendantCollectionChanged();
    }

    private void HandleItemBringIntoViewRequested(object? sender,
        BringIntoViewRequestEventArgs e)
    {
        Notifier.RaiseEvent(BringDescendantIntoViewRequested, e);
    }

    public IReadOnlyArray<TTreeNode> ExpandedDescendants =>
        _expandedDescendants ??= GetExpandedDescendants();

    public IReadOnlyArray<TTreeNode> SelectedDescendants =>
        _selectedDescendants ??= GetSelectedDescendants();

    public IReadOnlyObservableList<TItem> Items => ItemsInternal;
    IReadOnlyArray<ITreeNode> ITreeNodeList.ExpandedDescendants => ExpandedDescendants;
    IReadOnlyArray<ITreeNode> ITreeNodeList.SelectedDescendants => SelectedDescendants;
    IReadOnlyArray<ITreeNode> ITreeNodeList.Descendants => Descendants;
    IReadOnlyObservableList<IHierarchic> ITreeNodeList.Items => Items;

    IReadOnlyArray<ITreeNode> IHasReadOnly<ITreeNode>.ReadOnly => ReadOnly;
}
