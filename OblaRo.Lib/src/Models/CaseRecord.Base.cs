using OblaRo.Collections;
using System;
using System.Threading.Tasks;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Services;

namespace OblaRo.Models
{
    /// <summary>
    /// Defines a <see cref="Record{TSelf}"/> that has user timestamps.
    /// </summary>
    public abstract class CaseRecord<TSelf> : Record<TSelf>, ICaseRecord
        where TSelf : CaseRecord<TSelf>
    {
        /// <summary>
        /// Primary key backing field; it starts as the phantom key from GetNextPhantomPrimaryKey
        /// until a real key is assigned.
        /// </summary>
        private int _autoId;
        private string _name;
        private int _createdBy;
        private DateTime _createdOn;
        private int? _modifiedBy;
        private DateTime? _modifiedOn;
        #region Public Properties

        /// <summary>
        /// Gets or sets the AutoId of this <see cref="CaseRecord{TSelf}" />.
        /// </summary>
        /// <value>
        /// The AutoId of this <see cref="CaseRecord{TSelf}" />.
        /// </value>
        public int AutoId
        {
            get => _autoId;
            set
            {
                int previousValue;
                // SetProperty returns false when the value is unchanged, so an assignment of the
                // same value marks nothing dirty and raises no events.
                if (!Notifier.SetProperty(ref _autoId, value, out previousValue))
                    return;

                SetDirty();
                // A key may only go from unset (zero or less) to set or back, never from one real
                // key straight to another; a breach is logged at Error level through Guard.
                Guard.IsTrue(value <= 0 || previousValue <= 0, "isOrWasUnset", null, LogLevel.Error);
                // Listeners of the primary key change run before the property notifications below,
                // so they see the new key first.
                OnPrimaryKeyChanged(value, previousValue);
                // PrimaryKey is an alias of AutoId, so bindings on either name are notified.
                OnPropertyChanged(nameof(PrimaryKey));
                OnPropertyChanged(nameof(AutoId));
            }
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            get => _name;
            set
            {
                string previousValue;
                if (!Notifier.SetProperty(ref _name, value, out previousValue))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Sets the default name, as a sensible label for display, when a name isn't set.
        /// </summary>
        /// <remarks>
        /// The implementing type should return <c>true</c> if a name was actually set, otherwise <c>false</c>.
        /// </remarks>
        /// <returns></returns>
        public virtual bool SetDefaultName()
        {
            // The base type supplies no default name, so it always reports that nothing was set.
            return false;
        }

        /// <summary>
        /// Gets or sets the created by user.
        /// </summary>
        /// <value>
        /// The created by user.
        /// </value>
        public virtual int CreatedBy
        {
            get => _createdBy;
            set
            {
                int previousValue;
                if (!Notifier.SetProperty(ref _createdBy, value, out previousValue))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(CreatedBy));
            }
        }

        /// <summary>
        /// Gets or sets the created on UTC.
        /// </summary>
        /// <value>
        /// The created on UTC.
        /// </value>
        public virtual DateTime CreatedOn
        {
            get => _createdOn;
            set
            {
                DateTime previousValue;
                if (!Notifier.SetProperty(ref _createdOn, value, out previousValue))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(CreatedOn));
            }
        }

        /// <summary>
        /// Gets or sets the modified by user.
        /// </summary>
        /// <value>
        /// The modified by user.
        /// </value>
        public virtual int? ModifiedBy
        {
            get => _modifiedBy;
            set
            {
                int? previousValue;
                if (!Notifier.SetProperty(ref _modifiedBy, value, out previousValue))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(ModifiedBy));
            }
        }

        /// <summary>
        /// Gets or sets the modified on UTC.
        /// </summary>
        /// <value>
        /// The modified on UTC.
        /// </value>
        public virtual DateTime? ModifiedOn
        {
            get => _modifiedOn;
            set
            {
                DateTime? previousValue;
                if (!Notifier.SetProperty(ref _modifiedOn, value, out previousValue))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(ModifiedOn));
            }
        }

        #endregion Public Properties

        /// <summary>
        /// Initializes a new instance of the <see cref="CaseRecord{TSelf}"/> class.
        /// </summary>
        protected CaseRecord(IDataContext dataContext) : base(dataContext)
        {
            // Each new record begins with a phantom key so it can be told apart before it is
            // saved; the AutoId guard then allows the first real key to replace it.
            _autoId = Record.GetNextPhantomPrimaryKey();
        }

        #region Overrides

        /// <summary>
        /// Sealed so every derived case record keys on AutoId and the guard in its setter always
        /// applies.
        /// </summary>
        public sealed override int PrimaryKey
        {
            get => AutoId;
            set => AutoId = value;
        }

        /// <summary>
        /// Serializes this instance to a <see cref="IDataFields" />.
        /// </summary>
        /// <param name="fields">The <see cref="IDataFields" />.</param>
        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            // AutoId is registered as the primary key field; the other fields are plain columns.
            fields.ForType<CaseRecord<TSelf>>()
                .Add(nameof(AutoId), r => r.AutoId, (r, v) => r.AutoId = v, DataKeyField.PrimaryKey)
                .Add(nameof(Name), r => r.Name, (r, v) => r.Name = v)
                .Add(nameof(CreatedBy), r => r.CreatedBy, (r, v) => r.CreatedBy = v)
                .Add(nameof(CreatedOn), r => r.CreatedOn, (r, v) => r.CreatedOn = v)
                .Add(nameof(ModifiedBy), r => r.ModifiedBy, (r, v) => r.ModifiedBy = v)
                .Add(nameof(ModifiedOn), r => r.ModifiedOn, (r, v) => r.ModifiedOn = v);
        }

        /// <summary>
        /// Returns a <see cref="string" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="string" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return this.ToDiagnostic(AutoId, Name);
        }

        #endregion

        #region Associated Event

        /// <summary>
        /// Occurs when an associated <see cref="IRecord"/> changes.
        /// </summary>
        public event AsyncEventHandler AssociatedChangedAsync;

        /// <summary>
        /// Occurs when an associated <see cref="IRecord"/> changes.
        /// </summary>
        public event EventHandler AssociatedChanged;

        /// <summary>
        /// Occurs when an associated <see cref="IRecord"/> is deleted.
        /// </summary>
        public event EventHandler AssociatedDeleted;

        /// <summary>
        /// Occurs when an associated <see cref="IParentRecord"/> has a child added or removed.
        /// </summary>
        public event EventHandler<CollectionChangeEventArgs> AssociatedChildCollectionChanged;

        /// <summary>
        /// Occurs when an associated <see cref="IChildRecord"/> has it's ancestors change.
        /// </summary>
        public event EventHandler AssociatedAncestorsChanged;

        /// <summary>
        /// Occurs when an associated <see cref="IParentRecord"/> has it's descendants change.
        /// </summary>
        public event EventHandler AssociatedDescendantsChanged;

        /// <summary>
        /// Binds to events for an associated <see cref="IRecord" />.
        /// </summary>
        /// <param name="associated">The associated <see cref="IRecord" />.</param>
        protected void BindAssociatedRecord(IRecord associated)
        {
            // A null association is ignored, so callers can bind or unbind an optional reference
            // without checking it.
            if (associated == null)
                return;

            // Direct events of the associated record itself are subscribed first.
            associated.ChangedAsync += HandleAssociatedChanged;
            associated.Deleted += HandleAssociatedDeleted;
            associated.PrimaryKeySet += HandleAssociatedPrimaryKeySet;

            // A case record also forwards the events it relays from its own associations, so
            // changes pass up through chains of records.
            if (associated is ICaseRecord r)
            {
                r.AssociatedChangedAsync += HandleAssociatedChanged;
                r.AssociatedDeleted += HandleAssociatedDeleted;
                r.AssociatedChildCollectionChanged += HandleAssociatedChildCollectionChanged;
                r.AssociatedAncestorsChanged += HandleAssociatedAncestorsChanged;
                r.AssociatedDescendantsChanged += HandleAssociatedDescendantsChanged;
            }

            if (associated is IParentRecord r2)
            {
                r2.ChildCollectionChanged += HandleAssociatedChildCollectionChanged;
                r2.DescendantsChanged += HandleAssociatedDescendantsChanged;
            }

            if (associated is IChildRecord r3)
            {
                r3.AncestorsChanged += HandleAssociatedAncestorsChanged;
            }
        }

        /// <summary>
        /// Unbinds to events for an associated <see cref="IRecord" />.
        /// </summary>
        /// <param name="associated">The associated <see cref="IRecord" />.</param>
        protected void UnbindAssociatedRecord(IRecord associated)
        {
            // Unbinding must mirror BindAssociatedRecord handler for handler, or the associated
            // record keeps this one alive and goes on raising into it.
            if (associated == null)
                return;

            associated.ChangedAsync -= HandleAssociatedChanged;
            associated.Deleted -= HandleAssociatedDeleted;
            associated.PrimaryKeySet -= HandleAssociatedPrimaryKeySet;

            if (associated is ICaseRecord r)
            {
                r.AssociatedChangedAsync -= HandleAssociatedChanged;
                r.AssociatedDeleted -= HandleAssociatedDeleted;
                r.AssociatedChildCollectionChanged -= HandleAssociatedChildCollectionChanged;
                r.AssociatedAncestorsChanged -= HandleAssociatedAncestorsChanged;
                r.AssociatedDescendantsChanged -= HandleAssociatedDescendantsChanged;
            }

            if (associated is IParentRecord r2)
            {
                r2.ChildCollectionChanged -= HandleAssociatedChildCollectionChanged;
                r2.DescendantsChanged -= HandleAssociatedDescendantsChanged;
            }

            if (associated is IChildRecord r3)
            {
                r3.AncestorsChanged -= HandleAssociatedAncestorsChanged;
            }
        }

        /// <summary>
        /// Called when an associated <see cref="IRecord" /> changes.
        /// </summary>
        protected virtual void OnAssociatedChanged()
        {
        }

        /// <summary>
        /// Called when an associated <see cref="IRecord.PrimaryKey" /> changes.
        /// </summary>
        /// <param name="currentValue">The current value.</param>
        /// <param name="previousValue">The previous value.</param>
        protected virtual void OnAssociatedPrimaryKeyChanged(int currentValue, int previousValue)
        {
        }

        private async Task HandleAssociatedChanged(object associated, EventArgs e)
        {
            OnAssociatedChanged();
            AssociatedChanged?.Invoke(associated, e);
            // The synchronous hook and event run before the asynchronous handlers are awaited.
            await AssociatedChangedAsync.InvokeAsync(associated, e);
        }

        private void HandleAssociatedDeleted(object associated, EventArgs e)
        {
            // A child record tells its parent through the data messenger when something it refers
            // to is deleted, keyed by the parent's record key; records with no messenger, or that
            // are not children, or that have no parent, skip this.
            if (DataMessenger is not null
                && this is IChildRecord childRecord
                && childRecord.Parent is not null)
            {
                DataMessenger.Send(new CaseRecordChildAssociatedDeletedDataMessage(childRecord.DatabaseId.RecordKey), childRecord.Parent.RecordKey);
            }
            AssociatedDeleted?.Invoke(associated, e);
        }

        private void HandleAssociatedPrimaryKeySet(object sender, ValueChangeEventArgs<int> e)
        {
            OnAssociatedPrimaryKeyChanged(e.Value, e.PreviousValue);
        }

        private void HandleAssociatedChildCollectionChanged(object associated, CollectionChangeEventArgs e)
        {
            // Throttling is skipped when nothing is subscribed, so unobserved records queue no
            // work.
            if (AssociatedChildCollectionChanged != null)
                Notifier.InvokeThrottled(e, RaiseAssociatedChildCollectionChanged);
        }

        private void HandleAssociatedAncestorsChanged(object associated, EventArgs e)
        {
            // Repeated ancestor changes are throttled before they are raised again.
            if (AssociatedAncestorsChanged != null)
                Notifier.InvokeThrottled(RaiseAssociatedAncestorsChanged);
        }

        private void HandleAssociatedDescendantsChanged(object associated, EventArgs e)
        {
            // Repeated descendant changes are throttled before they are raised again.
            if (AssociatedDescendantsChanged != null)
                Notifier.InvokeThrottled(RaiseAssociatedDescendantsChanged);
        }

        #endregion Associated Event Methods

        #region Raise Methods

        /// <summary>
        /// Raises the <see cref="AssociatedDescendantsChanged"/> event.
        /// </summary>
        private void RaiseAssociatedDescendantsChanged() => AssociatedDescendantsChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Raises the <see cref="AssociatedAncestorsChanged"/> event.
        /// </summary>
        private void RaiseAssociatedAncestorsChanged() => AssociatedAncestorsChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Raised with this record as sender, not the associated record that caused it.
        /// </summary>
        private void RaiseAssociatedChildCollectionChanged(CollectionChangeEventArgs e)
            => AssociatedChildCollectionChanged?.Invoke(this, e);

        #endregion
    }
}
