using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Settings;
using System.Linq;

namespace OblaRo.Models
{
    /// <summary>
    /// Represents a treatment file of a media source.
    /// </summary>
    public class Treatment : L3MediaWithFile<Treatment, TreatmentAttributes, Page, INoMedia>, IAnnotationRecord
    {

        /// <summary>
        /// The base class receives MediaType.Treatment, so every instance is typed as a treatment
        /// file regardless of how it is loaded.
        /// </summary>
        public Treatment(IDataContext dataContext) : base(MediaType.Treatment, dataContext)
        {
            // The list is created before the ItemsChanging handler is attached, so seeding it with
            // this record below does not run UpdateSharedAnnotationAttributes during construction.
            SharedAnnotations = new RecordList<IAnnotationRecord>();
            // Seeds the list with this record as its first item, which is the slot later reserved
            // for the self-copy when the list is rebuilt in OnChanging.
            SharedAnnotations.SetItems(this);
            SharedAnnotations.ItemsChanging += HandleSharedAnnotationItemsChanging;
        }



        /// <summary>
        /// Strongly typed, internal list of shared annotations, including the
        /// first item, a copy of the master, used to populate this media
        /// record's <c>Attributes</c> and <c>CustomAttributes</c> properties.
        /// </summary>
        /// <remarks>
        /// The list's first item is reserved for a self-copy which serves as
        /// this object's local attributes and custom attributes, which may be
        /// used used the cause the record to synchronize with the remaining
        /// item in the list when a new list is forwarded via a received
        /// ChildRecordsChanged event. This allows an attribute form, for
        /// example, to edit the copy and later transfer those changes to the
        /// original at the time of the next save.
        /// </remarks>
        public IRecordList<IAnnotationRecord> SharedAnnotations { get; }



        /// <exclude/>
        public bool HasTreatmentFile => true;

        /// <summary>
        /// Explicit implementations route the IAnnotationRecord view of this record to the strongly
        /// typed attributes of the base class.
        /// </summary>
        IAnnotationAttributes IMediaRecord<IAnnotationAttributes>.GetAttributes() => GetAttributes();

        /// <inheritdoc/>
        public override IMediaSourceRecord MediaSourceRecord => Parent;



        #region IMediaRecord<> Overrides

        IAnnotationAttributes IMediaRecord<IAnnotationAttributes>.Attributes => Attributes;

        /// <inheritdoc/>
        public override bool TryFindExistingMediaPath(out string absolutePath) =>
            this.TryFindExistingMediaPath(out absolutePath, DataContext);

        /// <inheritdoc/>
        public override string GetLabel(IMediaLabelSettings labelSettings = null) => this.GetDefaultLabel(labelSettings);

        /// <inheritdoc/>
        public override string GetRelativeFolderPath() => this.GetDefaultRelativeFolderPath();

        /// <summary>
        /// Sets <c>Filename</c> to a default, generated value only when it is
        /// unspecified.
        /// </summary>
        public void SetDefaultFilename()
        {
            // Leaves any existing non-blank name untouched, so a default is only ever applied
            // once, to a record that has none.
            if (!string.IsNullOrWhiteSpace(Filename))
                return;

            // If no default can be produced, Filename keeps its blank value.
            if (this.TryGetDefaultFilename(out string defaultFilename))
                Filename = defaultFilename;
        }

        #endregion



        #region Change Handlers

        /// <inheritdoc/>
        /// <remarks>
        /// Keeps change processing one-way when parent.MasterAnnotations is
        /// replaced with a new list.
        /// </remarks>
        protected override void OnChanging(IRecord changed)
        {
            base.OnChanging(changed);

            // The equivalence test stops the rebuild when the lists already match, so receiving an
            // equal list does not raise ItemsChanging again.
            if (changed is Treatment t &&
                !t.SharedAnnotations.IsSequenceEquivalent(SharedAnnotations))
            {
                // Drops the incoming list's own first item (the sender's self-copy) and puts this
                // record in front. For example, [t, a, b] becomes [this, a, b].
                SharedAnnotations.SetItems(t.SharedAnnotations.Skip(1).Prepend(this).ToReadOnly());
            }
        }

        /// <inheritdoc/>
        /// <remarks>
        /// Triggered when assigning this record to a parent record.  Since
        /// <c>Filename</c> and <c>Page</c> depend on the parent record, we set
        /// it at this time.
        /// </remarks>
        protected override void OnDatabaseIdChanged()
        {
            base.OnDatabaseIdChanged();

            // Runs after the base handling, once the record is attached to a parent, which the
            // default filename depends on.
            SetDefaultFilename();
        }

        #endregion



        #region Event Handlers

        /// <summary>
        /// Runs on every change to the shared list, including the rebuild in OnChanging, so the
        /// local attributes follow the list.
        /// </summary>
        private void HandleSharedAnnotationItemsChanging(
            object sender, CollectionChangeEventArgs<IAnnotationRecord> e
        ) => this.UpdateSharedAnnotationAttributes();

        #endregion
    }
}
