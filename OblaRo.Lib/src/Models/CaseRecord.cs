/*
 * Places a record under a typed parent, keeping a Parent link, a display order, and snapshots of
 * both from the last ClearDirty. The dirty flags are derived from those snapshots. Setting Parent
 * unhooks the old parent's events, refreshes ParentPrimaryKey and hooks the new parent, so changes
 * in the parent or any bound ancestor resurface as AncestorsChanged. Sibling lookups find this
 * record's index among the parent's children, loading them once if needed, and fetch neighbours by
 * index.
 */
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace OblaRo.Models
{
    public abstract class CaseRecord<TSelf, TParent, TChild> : CaseRecord<TSelf, TChild>, IChildRecord<TSelf, TParent>, IComparable
		where TSelf : CaseRecord<TSelf, TParent, TChild>
		where TParent : class, IParentRecord
		where TChild : class, IChildRecord
	{
		#region Event handling

		/// <summary>
		/// Raised when the parent raises Changed, or when a parent that is itself a child raises
		/// AncestorsChanged, so a change passes down every bound level.
		/// </summary>
		public event EventHandler AncestorsChanged;
		
		#endregion

		#region Constructors

		public CaseRecord(IDataContext dataContext) : base(dataContext) { }

		#endregion
		#region Fields

		private TParent _parent;
		private int _displayOrder;
		/// <summary>
		/// Holds the display order and parent as they stood at the last ClearDirty.
		/// </summary>
		private int _previousDisplayOrder;
        private IParentRecord _previousParent;

        // IChild...
        int IComparable.CompareTo(object obj) => this.CompareTo(obj as TSelf);

        /// <summary>
        /// Orders by DisplayOrder, then by AutoId. For example, orders 2 and 2 with AutoIds 5 and 7
        /// give a negative result. A null other compares as a null int?, which the default comparer
        /// places first, so the result is positive.
        /// </summary>
        public int CompareTo(TSelf other)
        {
            if (ReferenceEquals(other, this)) return 0;
            var result = Comparer<int?>.Default.Compare(DisplayOrder, other?.DisplayOrder);
            if (result != 0) return result;
            return Comparer<int?>.Default.Compare(AutoId, other?.AutoId);
        }

        #endregion
        #region Accessors

        /// <summary>
        /// If <c>true</c>, this record can have its parent updated.
        /// </summary>
        public virtual bool CanBeReparented => false;

        public TParent Parent
        {
            get => _parent;
            set
            {
                // The old parent is unbound before OnParentChanged copies the new key, and the new
                // parent is bound after. This setter calls no SetDirty; a parent move shows only
                // through IsParentPrimaryKeyDirty.
                if (!Notifier.SetProperty(ref _parent, value, out TParent oldParent))
                    return;

                if (oldParent != null)
                    UnbindParent(oldParent);

                OnParentChanged();

                if (value != null)
                    BindParent(value);

                OnPropertyChanged(nameof(Parent));
            }
        }

        IParentRecord IChildRecord.Parent { get => Parent; set => Parent = (TParent)value; }
        IParent IHasParent.Parent => Parent;
        IParent? IChild.Parent { get => Parent; set => Parent = (TParent)value; }

        public int DisplayOrder
        {
            get => _displayOrder;
            set
            {
                if (!Notifier.SetProperty(ref _displayOrder, value, out _))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(IsDisplayOrderDirty));
                OnPropertyChanged(nameof(DisplayOrder));
            }
        }

        public int PreviousDisplayOrder
        {
            get => _previousDisplayOrder;
            private set
            {
                if (!Notifier.SetProperty(ref _previousDisplayOrder, value, out _))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(IsDisplayOrderDirty));
                OnPropertyChanged(nameof(PreviousDisplayOrder));
            }
        }

        public IParentRecord PreviousParent
        {
            get => _previousParent;
            private set
            {
                if (!Notifier.SetProperty(ref _previousParent, value, out _))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(IsParentPrimaryKeyDirty));
                OnPropertyChanged(nameof(PreviousParent));
            }
        }

        /// <summary>
        /// Compares database ids, so both parents being null counts as clean.
        /// </summary>
        public bool IsParentPrimaryKeyDirty => !(PreviousParent?.DatabaseId == Parent?.DatabaseId);
        public bool IsDisplayOrderDirty => !(PreviousDisplayOrder == DisplayOrder);

        public System.Type ParentType => typeof(TParent);
        public RecordKey ParentKey => ParentPrimaryKey == 0 ? RecordKey.Empty : RecordKey.Create(ParentType, ParentPrimaryKey);

        public override bool HasParent => Parent != null;

        #endregion
        #region Public methods

        public override void ClearDirty()
        {
            // The snapshots are taken before base.ClearDirty because their setters call SetDirty.
            // Running base.ClearDirty last clears what those calls set.
            PreviousDisplayOrder = DisplayOrder;
            PreviousParent = Parent;
            base.ClearDirty();
        }

        public async Task<bool> HasNextSibling(IRepositoryReadContext repo)
        {
	        var parent = Parent;
	        if (parent == null) return false;
	        // With ChildCount 3 the last index is 2, so index 2 gives false.
	        return await GetChildIndex(repo) < parent.ChildCount - 1;
        }

        public async Task<bool> HasPreviousSibling(IRepositoryReadContext repo)
		{
            if (Parent == null) return false;
            return await GetChildIndex(repo) > 0;
        }

		public async Task<int> GetChildIndex(IRepositoryReadContext repo)
        {
            var parent = Parent;
			if (parent == null) return -1;
            // Loaded children are searched by equivalence first. The repository is queried only
            // when the record is missing and the children were never loaded, and then the search
            // runs again. A record that is still missing yields -1 with a warning.
            var i = parent.Children.ReadOnly.IndexOfEquivalent(this);
			if (i < 0 && !parent.HasLoadedChildren)
			{
				await parent.LoadChildren(repo);
				i = parent.Children.ReadOnly.IndexOfEquivalent(this);
			}
			if (i < 0) Log.Warning("Cannot determine child index.", LogAspect.Record_State);
			return i;
		}

		async System.Threading.Tasks.Task<IChildRecord> IChildRecord.GetPreviousSibling(IRepositoryReadContext repo) => await GetPreviousSibling(repo);

        public async Task<TSelf> GetPreviousSibling(IRepositoryReadContext repo)
		{
            try
			{
				var childIndex = await this.GetChildIndex(repo);
				var parent = Parent;
				// Index 0 has no previous sibling. With ChildCount 3, index 2 fetches index 1. A
				// neighbour that is not TSelf becomes null through the as cast.
				if(parent == null || !childIndex.IsBetween(1, parent.ChildCount - 1)) return null;
				return await parent.GetChildAt(childIndex - 1, repo) as TSelf;
			}
			catch (ArgumentOutOfRangeException) { } // Don't care...just returning NULL if the child or parent are missing
			return null;
		}

		public async Task<TSelf> GetNextSibling(IRepositoryReadContext repo)
		{
            try
			{
				var childIndex = await this.GetChildIndex(repo);
				var parent = Parent;
				// The range passed to IsBetween stops at ChildCount - 2, so with ChildCount 3 the
				// record at index 2 gets null.
				if(parent == null || !childIndex.IsBetween(0, parent.ChildCount - 2)) return null;   // one left
				return await parent.GetChildAt(childIndex + 1, repo) as TSelf;
			}
			catch (ArgumentOutOfRangeException) { } // Don't care...just returning NULL if the child or parent are missing
			return null;
		}

		async System.Threading.Tasks.Task<IChildRecord> IChildRecord.GetNextSibling(IRepositoryReadContext repo) => await GetNextSibling(repo);

		public override bool CanHaveParent(IRecord parent)
        {
            if (parent == null) return false;
            // A record that cannot be reparented rejects any parent not equivalent to its current
            // one. With no current parent the check yields null rather than false, so any TParent
            // passes.
            if (!CanBeReparented)
            {
                if(Parent?.IsEquivalent(parent) == false)
                    return false;
            }
            return parent is TParent;
        }

        #endregion
        #region Protected methods

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);
            // Only DisplayOrder is serialized at this level; the parent link is not.
            fields.ForType<CaseRecord<TSelf, TParent, TChild>>()
                .Add("DisplayOrder", r => r.DisplayOrder, (r, v) => r.DisplayOrder = v);
        }

        protected override void OnDeleted()
        {
            base.OnDeleted();
            Parent?.Children.Remove(this);
        }

        protected virtual void BindParent(TParent parent)
        {
            if (parent == null) return;
            // Each subscription here is mirrored in UnbindParent, so an old parent stops raising
            // AncestorsChanged on this record after a move.
            parent.Changed += HandleParentChanged;
            if (parent is IChildRecord parentChild)
				parentChild.AncestorsChanged += HandleParentAncestorsChanged;
        }

        protected virtual void UnbindParent(TParent parent)
        {
            if (parent == null) return;
            parent.Changed -= HandleParentChanged;
            if (parent is IChildRecord parentChild)
				parentChild.AncestorsChanged -= HandleParentAncestorsChanged;
        }

        protected virtual void OnParentChanged()
        {
            var parent = Parent;
            // A null parent leaves ParentPrimaryKey at its previous value.
            if (parent != null)
                ParentPrimaryKey = parent.PrimaryKey;
        }

        public abstract bool IsParentRequired { get; }
        public abstract int ParentPrimaryKey { get; set; }

        #endregion

        private void RaiseAncestorsChanged() => AncestorsChanged?.Invoke(this, EventArgs.Empty);
        private void HandleParentAncestorsChanged(object sender, EventArgs e) => RaiseAncestorsChanged();
        private void HandleParentChanged(object sender, EventArgs e) => RaiseAncestorsChanged();
    }
}
