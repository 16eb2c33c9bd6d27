/*
 * Gives a case record a lazily created child list, a persisted child count and an awaitable load
 * of children from a repository. The list's OnBeginChanging hook forwards pending changes to
 * OnChildrenChanging. That method sets or clears each child's Parent, recomputes ChildCount and
 * raises ChildrenChanged. HasLoadedChildren is the completion state of _loadChildren. A failed
 * load replaces the completion source. A count rising from zero after a completed load also
 * replaces it, so a later LoadChildren call can run again.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Models
{
    /// <summary>
    /// Case record with children
    /// </summary>
    public abstract class ParentRecord<TSelf, TChild> : CaseRecord<TSelf>, IParentRecord<TSelf, TChild>
        where TSelf : ParentRecord<TSelf, TChild>, new()
        where TChild : class, IChildRecord, new()
    {
		/// <summary>
		/// Child list base whose Owner is the record holding it. Its sealed change hook keeps the
		/// owner informed of every batch of changes.
		/// </summary>
		public abstract class ChildRecordListInternal : RecordList<TChild>,
			IHasOwner<TSelf>
		{
			protected ChildRecordListInternal(TSelf owner)
			{
				Owner = owner;
			}

			protected sealed override void OnBeginChanging(ICollectionBuilder<TChild> builder)
			{
				base.OnBeginChanging(builder);
				// Takes the resulting item set and the change set from the builder and hands both
				// to the owner.
				var items = builder.ToReadOnly(out var changes);
				(Owner as ParentRecord<TSelf, TChild>)?.OnChildrenChanging(changes, items);
			}

			object IHasOwner.Owner => Owner;

			public TSelf Owner { get; }
		}

		private readonly Lazy<ChildRecordList<TSelf, TChild>> _children;
		/// <summary>
		/// Left writable on purpose, because it is swapped for a fresh source after a failed load
		/// and after a count reset.
		/// </summary>
		private TaskCompletionSource _loadChildren = new TaskCompletionSource();
		private int _childCount;

		public event EventHandler<ItemsChangeEventArgs> ChildrenChanged;

		protected ParentRecord()
		{
			// The list is created on first access to Children. PropagateSuspension and
			// OnPrimaryKeyChanged check IsValueCreated so they do not create it.
			_children = new Lazy<ChildRecordList<TSelf, TChild>>(CreateChildList);
			CanReorderChildren = true;
		}

		public override void CopyTo(TSelf destination, bool doNotCopyPrimaryKey, bool deepCopy)
		{
			base.CopyTo(destination, doNotCopyPrimaryKey, deepCopy);
            // Only the count is copied here, not the children.
            destination.ChildCount = ChildCount;
        }

        public override bool CanHaveChild(IRecord child)
            => child is TChild;

		public virtual bool CanChildHaveAttachment(IMediaRecord record)
			=> false;

		public virtual TChild CreateChild()
		{
			return new TChild();
		}
		IChildRecord IParentRecord.CreateChild() => CreateChild();

        public async Task LoadChildren(IRepository repo, ITransaction txn = null)
        {
            var isExpectedChildCount = false;

            // Returns early for phantom records, a zero count, a finished load, or an already
            // complete set of non-phantom children. For example, with ChildCount 3 and three
            // loaded non-phantom children, the source is completed without calling the repository.
            // Evaluating that last condition creates the child list.
            if (IsPhantom || ChildCount == 0 || HasLoadedChildren || (isExpectedChildCount = ChildCount == Children.Count && Children.All(c => !c.IsPhantom)))
            {
                if (isExpectedChildCount)
                {
                    _loadChildren.TrySetResult();
                }
                return;
            }

            var startLoading = false;
            // Under the lock, exactly one caller claims the load. The others wait on the current
            // completion source.
            using (SyncLock.Lock())
            {
                if (!IsLoadingChildren)
                {
                    startLoading = true;
                    IsLoadingChildren = true;
                }
            }

            if (!startLoading)
            {
                await _loadChildren.Task;
                return;
            }

            try
            {
                await repo.LoadChildren(ReadOnlyArray.AsReadOnlyArrayOf(this), txn);
                // The stored count is reconciled with what the repository actually loaded.
                if (Children.Count != ChildCount)
                {
                    ChildCount = Children.Count;
                }
                _loadChildren.TrySetResult();
            }
            catch (Exception ex)
            {
                // Faults the current source so that waiting callers see the exception. It is then
                // replaced so HasLoadedChildren becomes false again and a later call can retry.
                using (SyncLock.Lock())
                {
                    _loadChildren.TrySetException(ex);
                    _loadChildren = new TaskCompletionSource();
                }
                throw;
            }
            finally
            {
                // Cleared on success and on failure, so a later call is never blocked.
                IsLoadingChildren = false;
            }
        }

		protected override void FillSerializableFields(IDataFields fields)
		{
			base.FillSerializableFields(fields);
			// The field is named Children in the serialized data, but it holds the child count,
			// not the child records.
			fields.ForType<ParentRecord<TSelf, TChild>>()
				.Add(nameof(Children), d => d.ChildCount, (d, v) => d.ChildCount = v, 0);
		}

        /// <summary>
        /// The child list's notifications are suspended along with the record's, but only if the
        /// list already exists.
        /// </summary>
        protected override IEnumerable<NotifySuspensionScope> PropagateSuspension()
        {
            if (_children.IsValueCreated)
            {
                return base.PropagateSuspension().Append(((INotify)Children).BeginNotifySuspensionScope(true));
            }
            return base.PropagateSuspension();
        }

        /// <summary>
        /// Each loaded child receives the new key before the base handler runs. Children that have
        /// not been loaded are not touched.
        /// </summary>
        protected override void OnPrimaryKeyChanged(int previousValue)
        {
            if (_children.IsValueCreated)
            {
                var pk = PrimaryKey;
				foreach (var child in Children)
				{
					child.ParentPrimaryKey = pk;
				}
            }
			base.OnPrimaryKeyChanged(previousValue);
        }

		protected virtual void OnChildrenChanging(ICollectionChanges<TChild> changes, IReadOnlyArray<TChild> items)
		{
			// Changes whose item is null are dropped before parent links are updated or the event
			// is raised.
			var validChanges = ReadOnlyArray.ToReadOnly<ItemChange<TChild>>(((IEnumerable<ItemChange>)changes).Where(c => c.Item != null)).ToCollectionChanges();
			foreach (var child in validChanges.Removed)
			{
				// A removed child loses its parent only if it can be reparented and still points
				// at this record.
				if (child.CanBeReparented && child.Parent == this)
				{
					child.Parent = null;
				}
			}
			foreach (var child in validChanges.Added)
			{
				child.Parent = this;
			}
			// The count is taken from the full resulting item set, not from the change set. For
			// example, two existing children plus one added gives 3.
			ChildCount = items.Count;

			if (validChanges.Count > 0)
			{
				this.Notifier.RaiseEvent(ChildrenChanged, new ItemsChangeEventArgs(validChanges));
			}
		}

		private ChildRecordList<TSelf, TChild> CreateChildList()
		{
			return new ChildRecordList<TSelf, TChild>((TSelf)this);
		}

		protected bool IsLoadingChildren { get; private set; }
		public bool HasLoadedChildren => _loadChildren.Task.IsCompleted;
		public int ChildCount
		{
			get => _childCount;
			set
			{
				int previousValue;
				// An unchanged value returns here, without resetting the load state or raising a
				// notification.
				if (!Notifier.SetProperty(ref _childCount, value, out previousValue)) return;
                // For example, if a load left the count at 0 and a child later makes it 1, the
                // completed source is replaced so that HasLoadedChildren reads false.
                if (previousValue == 0 && value > 0 && HasLoadedChildren) _loadChildren = new TaskCompletionSource();
				OnPropertyChanged(nameof(ChildCount));
			}
		}

        public IChildRecordList<TChild> Children => _children.Value;

        IReadOnlyArray<TChild> IParent<TChild>.Children => Children.ReadOnly;
        IChildRecordList IParentRecord.Children => (IChildRecordList)Children;
        IReadOnlyArray<IChild> IHasChildren.Children => Children.ReadOnly;

        /// <summary>
        /// Reads the stored count, so this can be true before any child is loaded.
        /// </summary>
        public override bool HasChildren => ChildCount > 0;

		/// <summary>
		/// Set to true in the constructor. Subclasses may turn it off through the protected setter.
		/// </summary>
		public bool CanReorderChildren { get; protected set; }
	}
}
