/*
 * Extends a parent record so that it can also be the child of a TParent, and tracks the parent
 * reference, the parent's primary key and a serialized display order. Setting Parent, directly or
 * through any of the three explicit interface views, goes through SetParentInternal. That method
 * copies the parent's primary key and raises a Parent change notification. CanHaveParent and
 * CanBeReparented together decide whether a record that already has a parent may move.
 */
using OblaRo.Data;
using OblaRo.IO;

namespace OblaRo.Models
{
	/// <summary>
    /// ParentRecord with full child and parent implementation
    /// </summary>
    public abstract class ParentRecord<TSelf, TParent, TChild> : ParentRecord<TSelf, TChild>, IChildRecord<TSelf, TParent>
        where TSelf : ParentRecord<TSelf, TParent, TChild>, new()
        where TParent : class, IParentRecord
        where TChild : class, IChildRecord, new()
    {
        private TParent _parent;
        private int _displayOrder;

        public abstract int ParentPrimaryKey
        {
            get;
            set;
        }

		public override bool CanHaveParent(IRecord parent)
		{
            if (parent == null) return false;
			// When Parent is null the ?. yields null, not false, so the check passes. Only a
			// record that already has a different parent, and cannot be reparented, is rejected.
			if (!CanBeReparented && Parent?.IsEquivalent(parent) == false) return false;
			return parent is TParent;
		}

		protected override void FillSerializableFields(IDataFields fields)
		{
			base.FillSerializableFields(fields);
			fields.ForType<ParentRecord<TSelf, TParent, TChild>>()
				.Add(nameof(DisplayOrder), d => d.DisplayOrder, (d, v) => d.DisplayOrder = v, 0);
		}

		protected virtual bool SetParentInternal(TParent parent)
		{
			// The comparison is by reference, so assigning the same instance returns false and
			// raises no notification.
			if (_parent == parent) return false;
			_parent = parent;
            // Clearing the parent leaves ParentPrimaryKey at its old value.
            if (parent != null)
            {
                ParentPrimaryKey = parent.PrimaryKey;
            }
			OnPropertyChanged(nameof(Parent));
			return true;
		}

        public TParent Parent
        {
            get => _parent;
            set => SetParentInternal(value);
        }

        /// <summary>
        /// The casts throw if a non-null object of another type is passed. Null passes through and
        /// clears the parent.
        /// </summary>
        IParentRecord IChildRecord.Parent { get => Parent; set => Parent = (TParent)value; }
		IParent IChild.Parent { get => Parent; set => Parent = (TParent)value; }
        IParent IHasParent.Parent => Parent;

        /// <summary>
        /// Defaults to false, which makes CanHaveParent refuse a different parent once one is set.
        /// </summary>
        public virtual bool CanBeReparented { get => false; }

        public int DisplayOrder { get => _displayOrder; set => Notifier.SetProperty(ref _displayOrder, value); }

        public override bool HasParent => Parent != null;
	}
}
