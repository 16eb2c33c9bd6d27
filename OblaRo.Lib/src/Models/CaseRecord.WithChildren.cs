using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Threading;
using OblaRo.Messaging;
using OblaRo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;
using IRepository = OblaRo.Services.IRepository;

namespace OblaRo.Models;

/// <summary>
/// Defines a base class for <see cref="CaseRecord">CaseRecords</see> that can parent <typeparamref name="TChild"/> objects.
/// </summary>
/// <typeparam name="TOwner">The parent record type.</typeparam>
/// <typeparam name="TChild">The child record type.</typeparam>
public abstract class CaseRecord<TOwner, TChild> : CaseRecord<TOwner>, IParentRecord<TOwner, TChild>
    where TOwner : CaseRecord<TOwner, TChild>
    where TChild : class, IChildRecord
{
    #region Collections/Locks

    private readonly Lazy<ChildRecordList<TOwner, TChild>> _children;

    private int _childCount;
    private TaskCompletionSource _loadChildren = new TaskCompletionSource();
    private TaskCompletionSource _loadingChildren;

    private int _isInvalidatingChildren;

    #endregion // Collections/Locks

    #region Events

    /// <summary>
    /// Raised when the <see cref="Children"/> collection changes.
    /// </summary>
    public event EventHandler<CollectionChangeEventArgs> ChildCollectionChanged;

    /// <summary>
    /// Raised when a record associated with a child record is deleted.
    /// </summary>
    public event EventHandler<RecordKeysEventArgs> ChildAssociatedDeleted;

    /// <summary>
    /// Raised when descendants of this record change.
    /// </summary>
    public event EventHandler DescendantsChanged;

    #endregion // Events

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="CaseRecord{TOwner, TChild}"/> class.
    /// </summary>
    /// <param name="dataContext">The <see cref="IDataContext"/> associated with the new instance.</param>
    protected CaseRecord(IDataContext dataContext) : base(dataContext)
    {
        _children = new Lazy<ChildRecordList<TOwner, TChild>>(CreateChildList);
        CanReorderChildren = true;
    }

    #endregion // Constructors

    #region Methods

    /// <inheritdoc />
    public override void CopyTo(TOwner destination, bool doNotCopyPrimaryKey, bool deepCopy)
    {
        base.CopyTo(destination, doNotCopyPrimaryKey, deepCopy);
        // Only the count is copied; the destination's child list is not filled from this record.
        destination.ChildCount = ChildCount;
    }

    async Task<IChildRecord> IParentRecord.GetChildAt(int index, IRepository repo) =>
        await GetChildAt(index, repo);

    async Task<IChildRecord> IParentRecord.GetChildAt(int index, IRepositoryReadContext repo) =>
        await GetChildAt(index, repo);

    /// <summary>
    /// Gets a child record by index.
    /// </summary>
    /// <param name="index">The 0-based index of the child record to retrieve.</param>
    /// <param name="repo">The <see cref="IRepository"/> to use.</param>
    /// <returns>The <typeparamref name="TChild"/> record if it is already loaded; otherwise, gets it from <paramref name="repo"/>.</returns>
    public async Task<TChild> GetChildAt(int index, IRepository repo)
    {
        // avoid opening read context if we don't need to
        if (TryGetLoadedChildAt(index, out var child))
            return child;

        using var r = await repo.OpenRead();
        return await GetChildAt(index, r);
    }

    /// <summary>
    /// Gets a child record by index.
    /// </summary>
    /// <param name="index">The 0-based index of the child record to retrieve.</param>
    /// <param name="repo">The <see cref="IRepositoryReadContext"/> to use.</param>
    /// <returns>The <typeparamref name="TChild"/> record if it is already loaded; otherwise, gets it from <paramref name="repo"/>.</returns>
    public async Task<TChild> GetChildAt(int index, IRepositoryReadContext repo)
    {
        // avoid opening read context if we don't need to
        if (TryGetLoadedChildAt(index, out var child))
            return child;

        var source = repo.GetChildSource(this);

        // Selects the single child at that position in display order by skipping index rows, so
        // indexes agree with the display ordering.
        var range = new RecordRange
        {
            Filter = new ParentKeyFilter(source, PrimaryKey),
            MaxCount = 1,
            Order = RecordOrder.ByDisplayOrder(),
            Skip = index
        };

        // Null when no row exists at that offset, e.g. if the store holds fewer children than
        // ChildCount.
        return (await repo.Select<TChild>(range)).FirstOrDefault();
    }

    private bool TryGetLoadedChildAt(int index, out TChild child)
    {
        // avoid opening a transaction if possible
        var children = Children;
        var count = ChildCount;

        // Range is checked against ChildCount, not the loaded list, so an index may be valid while
        // its child is not yet loaded; e.g. count 4 allows 0 to 3.
        if (index < 0 || index > count - 1)
        {
            var msg = $"Child index {index} is out of range of count ({count}).";
            throw new ArgumentOutOfRangeException(nameof(index), msg);
        }

        // The loaded list can be shorter than the count, or hold null entries, in which case the
        // caller must read the child from the store.
        if (index < children.Count && children[index] is { } c)
        {
            child = c;
            return true;
        }

        child = default;
        return false;
    }

    /// <inheritdoc />
    public override bool CanHaveChild(IRecord child) => child is TChild;

    /// <inheritdoc />
    public virtual bool CanChildHaveAttachment(IMediaRecord record) => false;

    /// <summary>
    /// Creates a new child record.
    /// </summary>
    /// <returns>A new child record.</returns>
    public virtual TChild CreateChild() => DataContext.CreateRecord<TChild>();

    IChildRecord IParentRecord.CreateChild() => CreateChild();

    async Task<IReadOnlyArray<IChildRecord>> IParentRecordBase.GetChildren(IRepositoryReadContext repo, bool doNotUseChildCollection) =>
        await GetChildren(repo, doNotUseChildCollection);

    /// <summary>
    /// Gets a read-only array of the parent's child records.
    /// </summary>
    /// <param name="repo">The <see cref="IRepository"/> to use.</param>
    /// <returns>A read-only array of <typeparamref name="TChild"/> records.</returns>
    public async Task<IReadOnlyArray<TChild>> GetChildren(IRepository repo)
    {
        await LoadChildren(repo);
        return Children.ReadOnly;
    }

    /// <summary>
    /// Gets a read-only array of the parent's child records.
    /// </summary>
    /// <param name="repo">The <see cref="IRepositoryReadContext"/> to use.</param>
    /// <param name="doNotUseChildCollection">
    /// If <see langword="true"/>, an array is always returned containing the child records created from <paramref name="repo"/>;
    /// otherwise, the loaded children are in the <see cref="Children"/> collection, and that collection is returned.
    /// </param>
    /// <returns>A read-only array of <typeparamref name="TChild"/> records.</returns>
    public async Task<IReadOnlyArray<TChild>> GetChildren(IRepositoryReadContext repo, bool doNotUseChildCollection = false)
    {
        // Reads straight from the store and leaves Children and the load state untouched.
        if (doNotUseChildCollection)
            return (await repo.SelectChildren(this)).ToReadOnly<TChild>();

        await LoadChildren(repo);
        return Children.ReadOnly;
    }

    /// <summary>
    /// Asynchronously loads the child records collection.
    /// </summary>
    /// <param name="repo">The <see cref="IRepository"/> to use.</param>
    public async Task LoadChildren(IRepository repo)
    {
        // avoid opening a transaction if possible
        if (!IsChildrenReloadRequired(out var wasAlreadyLoaded))
        {
            // When the list is already complete but the task was reset, completing it here makes
            // HasLoadedChildren true again without touching the store.
            if (wasAlreadyLoaded)
                _loadChildren.TrySetResult();

            return;
        }

        await repo.Read(r => LoadChildren(r));
    }

    /// <summary>
    /// Asynchronously loads the child records collection.
    /// </summary>
    /// <param name="repo">The <see cref="IRepositoryReadContext"/> to use.</param>
    public async Task LoadChildren(IRepositoryReadContext repo)
    {
        // avoid opening a transaction if possible
        if (!IsChildrenReloadRequired(out var wasAlreadyLoaded))
        {
            if (wasAlreadyLoaded)
                _loadChildren.TrySetResult();

            return;
        }

        // wait on children to load from another thread, only if this isn't the thread doing the loading
        var hasLocked = false;
        TaskCompletionSource loading;
        // Only one caller becomes the loader; the flag is tested and set under SyncLock so two
        // threads cannot both start a load.
        using (TimedLocker.Lock(SyncLock))
        {
            if (!IsLoadingChildren)
            {
                // don't await at this point (we're inside a lock)
                hasLocked = true;
                IsLoadingChildren = true;
                _loadingChildren = _loadChildren;
            }

            loading = _loadingChildren;
        }

        // Callers that did not take the loading role wait on the loader's source, so they observe
        // the loader's result or exception.
        if (!hasLocked)
        {
            await loading.Task;
            return;
        }

        try
        {
            // Fills Children from the store; the count is then set from the loaded list, so a
            // stale stored ChildCount is corrected here rather than trusted.
            await repo.LoadChildren([this]);

            // update the child count if it isn't correct
            if (Children.Count != ChildCount)
                ChildCount = Children.Count;

            // Completing the source releases any callers awaiting it in the branch above and makes
            // HasLoadedChildren true.
            loading.TrySetResult();
        }
        catch (Exception ex)
        {
            // this is passed to any waiters and rethrown to this caller
            using (TimedLocker.Lock(SyncLock))
            {
                // Waiters get the exception, and a fresh source replaces the failed one, so the
                // next call starts a new load instead of seeing a completed task.
                loading.TrySetException(ex);
                _loadChildren = new TaskCompletionSource();
            }

            throw;
        }
        finally
        {
            // Cleared on both success and failure so a later call can take the loading role again;
            // it is set outside SyncLock, unlike where it is raised.
            IsLoadingChildren = false;
        }
    }

    /// <inheritdoc />
    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        fields.ForType<CaseRecord<TOwner, TChild>>()
              .Add(nameof(Children), r => r.ChildCount, (r, v) => r.ChildCount = v);
    }

    /// <inheritdoc />
    protected override IEnumerable<NotifySuspensionScope> PropagateSuspension()
    {
        // Avoids creating the child list just to suspend its notifications when it was never used.
        if (!_children.IsValueCreated)
            return base.PropagateSuspension();

        return base.PropagateSuspension().Append(Children.BeginNotifySuspensionScope());
    }

    /// <inheritdoc />
    protected override IReadOnlyArray<ChangeRegistration> GetChangeRegistrationsInternal(IChangeMessenger messenger)
    {
        var registrations = base.GetChangeRegistrationsInternal(messenger);
        var recordKey = RecordKey;

        return ReadOnlyArray.Concat(registrations, new ChangeRegistration[]
        {
            new ChangeRegistration<CaseRecordChildCollectionChangedDataMessage>(this, recordKey, HandleChildRecordsChangedMessage),

            new ChangeRegistration<CaseRecordChildAssociatedDeletedDataMessage>(this, recordKey, HandleChildAssociatedDeletedMessage),

            new ChangeRegistration<CaseRecordDescendantsChangedDataMessage>(this, recordKey, HandleDescendantsChangedMessage)
        }.AsReadOnlyArray());
    }

    /// <inheritdoc />
    protected override void OnPrimaryKeyChanged(int value, int previousValue)
    {
        // only update child parent keys if children is loaded
        if (_children.IsValueCreated)
        {
            var parentKey = value;
            foreach (var child in Children)
                child.ParentPrimaryKey = parentKey;
        }

        base.OnPrimaryKeyChanged(value, previousValue);
    }

    /// <summary>
    /// Called before <see cref="Children"/> changed to roll back changes if an error occurs.
    /// </summary>
    /// <param name="changes">The changes being made.</param>
    /// <param name="items">The new collection contents.</param>
    protected virtual void OnChildCollectionChanging(ICollectionChanges<TChild> changes, IReadOnlyArray<TChild> items)
    {
        // skip changes that have no item
        var itemChanges = changes.Changes.Where(i => i.Item != null).ToReadOnly<ItemChange<TChild>>().ToCollectionChanges();
        // While InvalidateChildren clears the list, parent links and the count are left as they
        // are, so a clear for reload does not detach records or zero the count.
        if (_isInvalidatingChildren > 0)
            return;

        // clear this parent's reference from removed records and set it on added records
        foreach (var removedRecord in itemChanges.Removed)
        {
            // Only records that still point at this owner and allow reparenting lose their link,
            // so a record already moved to another parent keeps that parent.
            if (removedRecord.CanBeReparented && removedRecord.Parent == this)
                removedRecord.Parent = null;
        }

        foreach (var record in itemChanges.Added)
            record.Parent = this;

        // update the total child count if it wasn't changed directly
        var newCount = items.Count + itemChanges.Removed.Count - itemChanges.Added.Count;

        // The count is only adjusted when it still matches the pre-change size; if ChildCount was
        // set directly to another value, that value is kept.
        if (ChildCount == newCount)
            ChildCount = items.Count;
    }

    private bool IsChildrenReloadRequired(out bool wasAlreadyLoaded)
    {
        var noChildren = ChildCount == 0;

        var isLoaded = HasLoadedChildren;
        // True when every counted child is already in the list and none is a phantom, meaning the
        // list is complete even if the load task was reset.
        var hasWasLoadedChildren = ChildCount == Children.Count && Children.All(c => c as IRecord is { IsPhantom: false });

        // A phantom owner always reloads; otherwise no reload is needed when there are no
        // children, a load already completed, or the list is already complete.
        if (!IsPhantom && (noChildren || isLoaded || hasWasLoadedChildren))
        {
            wasAlreadyLoaded = hasWasLoadedChildren;
            return false;
        }

        wasAlreadyLoaded = false;
        return true;
    }

    #region Factories

    private ChildRecordList<TOwner, TChild> CreateChildList() => new((TOwner)this);

    #endregion // Factories

    #region Messaging

    private void RaiseChildCollectionChanged(CollectionChangeEventArgs e) =>
        ChildCollectionChanged?.Invoke(this, e);

    private void RaiseChildAssociatedDeleted(RecordKeysEventArgs e) =>
        ChildAssociatedDeleted?.Invoke(this, e);

    private void RaiseDescendantsChanged() =>
        DescendantsChanged?.Invoke(this, EventArgs.Empty);

    private void HandleChildRecordsChangedMessage(object obj, CaseRecordChildCollectionChangedDataMessage msg)
    {
        // By default the list is cleared and reloaded; it is kept when the change already involves
        // children parented here or touches none of the loaded children.
        var invalidateChildren = true;

        if (msg.Added?.Any(i => (i as IChildRecord)?.Parent == this) == true)
            invalidateChildren = false;
        else if (msg.IndexChanged?.Any(j => (j as IChildRecord)?.Parent == this) == true)
            invalidateChildren = false;
        else if (msg.Removed?.Count > 0)
            invalidateChildren = Children.Any(c => msg.Removed.Contains(c.RecordKey));

        InvalidateChildren(invalidateChildren);

        if (ChildCollectionChanged != null)
        {
            var eventArgs = new CollectionChangeEventArgs(msg.Source);

            // throttled to avoid UI/SQLITE lock issues on some views
            Notifier.InvokeThrottled(eventArgs, RaiseChildCollectionChanged);
        }
    }

    private void HandleChildAssociatedDeletedMessage(object obj, CaseRecordChildAssociatedDeletedDataMessage msg)
    {
        if (ChildAssociatedDeleted != null)
        {
            // invoke throttled to let views release the deleted records
            var eventArgs = new RecordKeysEventArgs(msg.ChildKeys);
            Notifier.InvokeThrottled(eventArgs, RaiseChildAssociatedDeleted);
        }
    }

    private Task HandleDescendantsChangedMessage(object obj, CaseRecordDescendantsChangedDataMessage msg, CancellationToken token)
    {
        if (DescendantsChanged != null)
            return Notifier.InvokeThrottled(RaiseDescendantsChanged);

        return Task.CompletedTask;
    }

    #endregion // Messaging

    /// <summary>
    /// Causes the child records to be reloaded.
    /// </summary>
    /// <param name="clearChildren">If <see langword="true"/>, clears the children collection.</param>
    private void InvalidateChildren(bool clearChildren = false)
    {
        // Clearing is skipped when the list was never created, so invalidating does not force the
        // lazy list into existence.
        if (clearChildren && _children.IsValueCreated && _children.Value.Count > 0)
        {
            // do not invoke CollectionChanging, let views handle this on their own
            _isInvalidatingChildren++;
            try
            {
                Children.Clear();
            }
            finally
            {
                _isInvalidatingChildren--;
            }
        }

        // Always resets the load task, so HasLoadedChildren becomes false and the next load
        // request goes to the store.
        _loadChildren = new TaskCompletionSource();
    }

    #endregion // Methods

    #region Properties

    /// <summary>
    /// Gets whether child records are being loaded.
    /// </summary>
    protected bool IsLoadingChildren { get; private set; }

    /// <summary>
    /// Gets whether child records have been loaded.
    /// </summary>
    public bool HasLoadedChildren => _loadChildren.Task.IsCompleted;

    /// <summary>
    /// Gets or sets the number of children in the <see cref="Children"/> collection.
    /// </summary>
    public int ChildCount
    {
        get => _childCount;
        set
        {
            // Nothing below runs when the value is unchanged, so the record is not marked dirty by
            // a no-op set.
            if (!Notifier.SetProperty(ref _childCount, value, out var previousChildCount))
                return;

            // reload children since count has become nonzero
            if (previousChildCount == 0 && value > 0 && HasLoadedChildren)
                InvalidateChildren();

            SetDirty();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets a collection of the owner's children.
    /// </summary>
    public IChildRecordList<TChild> Children => _children.Value;

    IReadOnlyArray<TChild> IParent<TChild>.Children => Children.ReadOnly;
    IChildRecordList IParentRecord.Children => (IChildRecordList)Children;
    IReadOnlyArray<IChild> IHasChildren.Children => Children.ReadOnly;

    /// <inheritdoc />
    public override bool HasChildren => ChildCount > 0;

    /// <summary>
    /// Gets or sets whether the owner's children can be reordered separately.
    /// </summary>
    public bool CanReorderChildren { get; protected set; }

    #endregion // Properties

    #region Nested Types

    /// <summary>
    /// Defines an internal list of child record objects.
    /// </summary>
    public abstract class ChildRecordListInternal : RecordList<TChild>, IHasOwner<TOwner>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChildRecordListInternal"/> class.
        /// </summary>
        /// <param name="owner">The <typeparamref name="TOwner"/> object that owns this collection.</param>
        protected ChildRecordListInternal(TOwner owner)
        {
            Owner = owner;
        }

        /// <inheritdoc />
        protected sealed override void OnBeginChanging(ICollectionBuilder<TChild> builder)
        {
            base.OnBeginChanging(builder);

            var items = builder.ToReadOnly(out var changes);
            // Runs before the change is applied so the owner can update parent links and the count
            // first.
            Owner?.OnChildCollectionChanging(changes, items);
        }

        object IHasOwner.Owner => Owner;
        /// <summary>
        /// Gets the parent record object. 
        /// </summary>
        public TOwner Owner { get; }
    }

    #endregion // Nested Types
}
