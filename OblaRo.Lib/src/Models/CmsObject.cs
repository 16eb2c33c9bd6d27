using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;

namespace OblaRo.Models
{
    /// <summary>
    /// A stored content object keyed by ObRefId, with its parent given by ObParentRefId.
    /// </summary>
    public class CmsObject : Record<CmsObject>
    {
        #region Fields

        /// <summary>
        /// The object reference of the parent; it is not registered in FillSerializableFields, so
        /// it is neither saved nor loaded.
        /// </summary>
        private CmsObject _parent;

        private int _obRefId;
        private int _obParentRefId;
        private CmsDataType _obDataType;
        private CmsDataAttributes _obDataAttributes;
        private string _obDescription;
        private byte[] _obData;

        #endregion Private Variables

        #region Public Properties

        /// <summary>
        /// Gets or sets the parent CMS object.
        /// </summary>
        /// <value>
        /// The parent.
        /// </value>
        /// <remarks>
        /// This value is not updated or serialized.
        /// </remarks>
        public CmsObject Parent
        {
            get => _parent;
            // Setting the parent neither marks the record dirty nor raises a named property
            // change, unlike the stored fields.
            set => Notifier.SetProperty(ref _parent, value);
        }

        /// <summary>
        /// Gets or sets the object reference id.
        /// </summary>
        /// <value>
        /// The object reference id.
        /// </value>
        public int ObRefId
        {
            get => _obRefId;
            set
            {
                int previousValue;
                if (!Notifier.SetProperty(ref _obRefId, value, out previousValue))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(ObRefId));
            }
        }

        /// <summary>
        /// Gets or sets the object parent reference id.
        /// </summary>
        /// <value>
        /// The object parent reference id.
        /// </value>
        public int ObParentRefId
        {
            get => _obParentRefId;
            set
            {
                int previousValue;
                if (!Notifier.SetProperty(ref _obParentRefId, value, out previousValue))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(ObParentRefId));
            }
        }

        /// <summary>
        /// Gets or sets the data type of the object.
        /// </summary>
        /// <value>
        /// The data type.
        /// </value>
        public CmsDataType ObDataType
        {
            get => _obDataType;
            set
            {
                CmsDataType previousValue;
                if (!Notifier.SetProperty(ref _obDataType, value, out previousValue))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(ObDataType));
            }
        }

        /// <summary>
        /// Gets or sets the CMS data attributes.
        /// </summary>
        /// <value>
        /// The CMS data attributes.
        /// </value>
        public CmsDataAttributes ObDataAttributes
        {
            get => _obDataAttributes;
            set
            {
                CmsDataAttributes previousValue;
                if (!Notifier.SetProperty(ref _obDataAttributes, value, out previousValue))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(ObDataAttributes));
            }
        }

        /// <summary>
        /// Gets or sets the object description.
        /// </summary>
        /// <value>
        /// The object description.
        /// </value>
        public string ObDescription
        {
            get => _obDescription;
            set
            {
                string previousValue;
                if (!Notifier.SetProperty(ref _obDescription, value, out previousValue))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(ObDescription));
            }
        }

        /// <summary>
        /// Gets or sets the object data.
        /// </summary>
        /// <value>
        /// The object data.
        /// </value>
        public byte[] ObData
        {
            get => _obData;
            set
            {
                byte[] previousValue;
                // The comparison is made on the array reference, so changing bytes inside the same
                // array does not mark the record dirty.
                if (!Notifier.SetProperty(ref _obData, value, out previousValue))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(ObData));
            }
        }

        #endregion Public Properties

        public CmsObject(IDataContext dataContext) : base(dataContext)
        {
        }

        #region Overrides

        /// <summary>
        /// ObRefId serves as the primary key, so setting either property changes the other.
        /// </summary>
        public override int PrimaryKey
        {
            get => ObRefId;
            set => ObRefId = value;
        }

        /// <summary>
        /// Serializes this instance to <see cref="IDataFields" />.
        /// </summary>
        /// <param name="fields">The <see cref="IDataFields" />.</param>
        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            // ObRefId is registered as the primary key field; all other Ob fields are stored as
            // plain columns.
            fields.ForType<CmsObject>()
                .Add(nameof(ObRefId), r => r.ObRefId, (r, v) => r.ObRefId = v, DataKeyField.PrimaryKey)
                .Add(nameof(ObParentRefId), r => r.ObParentRefId, (r, v) => r.ObParentRefId = v)
                .Add(nameof(ObDataType), r => r.ObDataType, (r, v) => r.ObDataType = v)
                .Add(nameof(ObDataAttributes), r => r.ObDataAttributes, (r, v) => r.ObDataAttributes = v)
                .Add(nameof(ObDescription), r => r.ObDescription, (r, v) => r.ObDescription = v)
                .Add(nameof(ObData), r => r.ObData, (r, v) => r.ObData = v);
        }

        #endregion
    }
}
