/*
 * A persisted, change-tracked highlight colour with a number, description, display order and
 * group. The constructor gives each new instance a phantom primary key. PrimaryKey reads and
 * writes AutoId. Every property setter follows one pattern: store the value through
 * Notifier.SetProperty, and only on a real change mark the record dirty and raise a change
 * notification. FillSerializableFields maps these properties onto the data fields used for
 * storage.
 */
using System;
using OblaRo.Data;
using OblaRo.Drawing;

namespace OblaRo.Models
{
    /// <summary>
    /// A color used to highlight segments of lecture notes
    /// </summary>
    public class Highlighter : Record<Highlighter>, IHasColor
    {
        #region Private Members

        /// <summary>
        /// Backing field for AutoId and PrimaryKey. It starts as a phantom key from the constructor
        /// and is replaced when a stored key is loaded or assigned.
        /// </summary>
        private int _autoId;
        /// <summary>
        /// Distinct from AutoId. This number is what users see in DisplayName and in the default
        /// description.
        /// </summary>
        private int _id;

        /// <summary>
        /// Audit values. The modified pair is nullable so that a record never edited can hold no
        /// value.
        /// </summary>
        private int _createdBy;
        private DateTime _createdOn;
        private int? _modifiedBy;
        private DateTime? _modifiedOn;

        private string _description;
        private Color _color;
        private int _displayOrder;
        private HighlighterGroup _group;

        #endregion // Private Members

        #region Constructors

        /// <summary>
        /// Instantiates a new Highlighter
        /// </summary>
        /// <param name="dataContext">The data context</param>
        public Highlighter(IDataContext dataContext)
            : base(dataContext)
        {
            // Inform the database of the a primary key which will be assigned to this record
            _autoId = Record.GetNextPhantomPrimaryKey();
        }

        /// <summary>
        /// Gives list and debug views the same "Id. Description" text as DisplayName.
        /// </summary>
        public override string ToString()
        {
            return this.DisplayName;
        }

        #endregion // Constructors

        #region Public Accessors

        /// <summary>
        /// Gets the default description for of this highlighter
        /// </summary>
        public string GetDefaultDescription()
        {
            // Only builds the text and never assigns Description. For example, Id 7 gives
            // "Highlighter #7".
            return $"Highlighter #{this.Id}";
        }

        #endregion // Public Accessors

        #region Serializable Overrides

        /// <summary>
        /// Adds this class's serializable properties to the serialization data object
        /// </summary>
        protected override void FillSerializableFields(IDataFields fields)
        {
            // Base fields go into the same collection first, so this type's fields are appended
            // after them.
            base.FillSerializableFields(fields);

            // AutoId is marked as the primary key field. Group is stored under "GroupId" as the
            // enum's integer value, so the numbers behind HighlighterGroup members must stay
            // stable for saved data to load.
            fields
                .ForType<Highlighter>()
                .Add(nameof(AutoId), r => r.AutoId, (r, v) => r.AutoId = v, key: DataKeyField.PrimaryKey)
                .Add(nameof(Id), r => r.Id, (r, v) => r.Id = v)
                .Add(nameof(CreatedBy), r => r.CreatedBy, (r, v) => r.CreatedBy = v)
                .Add(nameof(CreatedOn), r => r.CreatedOn, (r, v) => r.CreatedOn = v)
                .Add(nameof(ModifiedBy), r => r.ModifiedBy, (r, v) => r.ModifiedBy = v)
                .Add(nameof(ModifiedOn), r => r.ModifiedOn, (r, v) => r.ModifiedOn = v)

                .Add(nameof(Color), r => r.Color, (r, v) => r.Color = v)
                .Add(nameof(DisplayOrder), r => r.DisplayOrder, (r, v) => r.DisplayOrder = v)
                .Add("GroupId", r => (int)r.Group, (r, v) => r.Group = (HighlighterGroup)v)
                .Add(nameof(Description), r => r.Description, (r, v) => r.Description = v);
        }

        #endregion // Serializable Overrides

        #region Public Properties

        /// <summary>
        /// Interpolation turns a null Description into empty text. For example, Id 3 with no
        /// description gives "3. ".
        /// </summary>
        public string DisplayName => $"{Id}. {Description}";

        #endregion // Public Properties

        #region Object Properties

        public int AutoId
        {
            get => _autoId;

            set
            {
                // When SetProperty reports no change, the setter returns early, so assigning the
                // same value neither dirties the record nor raises an event. The setters below
                // repeat this.
                if (!Notifier.SetProperty(ref _autoId, value, out _)) { return; }

                SetDirty();
                OnPropertyChanged();
            }
        }

        public int Id
        {
            get => _id;

            set
            {
                if (!Notifier.SetProperty(ref _id, value, out _)) { return; }

                SetDirty();
                OnPropertyChanged();
            }
        }

       
        public int DisplayOrder
        {
            get => _displayOrder;

            set
            {
                if (!Notifier.SetProperty(ref _displayOrder, value, out _)) { return; }

                SetDirty();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The audit properties are virtual, so subclasses can change how they are stored or
        /// notified.
        /// </summary>
        public virtual int CreatedBy
        {
            get => _createdBy;

            set
            {
                if (!Notifier.SetProperty(ref _createdBy, value, out _)) { return; }

                SetDirty();
                OnPropertyChanged();
            }
        }

        public virtual DateTime CreatedOn
        {
            get => _createdOn;

            set
            {
                if (!Notifier.SetProperty(ref _createdOn, value, out _)) { return; }

                SetDirty();
                OnPropertyChanged();
            }
        }

        public virtual int? ModifiedBy
        {
            get => _modifiedBy;

            set
            {
                if (!Notifier.SetProperty(ref _modifiedBy, value, out _)) { return; }

                SetDirty();
                OnPropertyChanged();
            }
        }

        public virtual DateTime? ModifiedOn
        {
            get => _modifiedOn;

            set
            {
                if (!Notifier.SetProperty(ref _modifiedOn, value, out _)) { return; }

                SetDirty();
                OnPropertyChanged();
            }
        }

        #endregion // Object Properties

        #region L3Record Overrides

        public override int PrimaryKey
        {
            get => this.AutoId;

            set
            {
                // Compares before delegating. The AutoId setter already dirties the record and
                // notifies, and this setter then raises a further notification of its own.
                if (this.AutoId != value)
                {
                    this.AutoId = value;
                    OnPropertyChanged();
                }
            }
        }

        #endregion // L3Record Overrides

        #region Highlighter Properties

        public string Description
        {
            get => _description;

            set
            {
                if (!Notifier.SetProperty(ref _description, value, out _)) { return; }

                SetDirty();
                OnPropertyChanged();
            }
        }

        public Color Color
        {
            get => _color;

            set
            {
                if (!Notifier.SetProperty(ref _color, value, out _)) { return; }
                SetDirty();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Persisted as an integer under "GroupId", not under its own name.
        /// </summary>
        public HighlighterGroup Group
        {
            get => _group;
            set
            {
                if (!Notifier.SetProperty(ref _group, value, out _)) { return; }
                SetDirty();
                OnPropertyChanged();
            }
        }

        #endregion // Highlighter Properties


    }
}
