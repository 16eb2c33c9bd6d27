using OblaRo.Data;

namespace OblaRo.Models
{
    /// <summary>
    /// Represents case file versioning information.
    /// </summary>
    public class CaseVersion : CasePropertiesBase<CaseVersion>
    {
        public CaseVersion(IDataContext dataContext) : base(dataContext) { }
    }

    /// <summary>
    /// Represents basic properties of the <see cref="Case"/> object that need to be serialized into the Case File.
    /// </summary>
    /// <remarks>
    /// This class is used both for the main properties as well as versioning information (<see cref="CaseVersion"/>).
    /// </remarks>
    public abstract class CasePropertiesBase<TSelf> : Record<TSelf>
        where TSelf : CasePropertiesBase<TSelf>
    {
        #region Constructors

        protected CasePropertiesBase(IDataContext dataContext) : base(dataContext)
        {
            // A phantom key is assigned before the record is stored, so the object has a key
            // before the database gives it one.
            _autoId = Record.GetNextPhantomPrimaryKey();
            Version = "1.0.0.0";
        }

        #endregion
        #region Fields

        private int _autoId;
        private string _version;

        #endregion
        #region Accessors

        public int AutoId
        {
            get => _autoId;
            set => Notifier.SetProperty(ref _autoId, value);
        }

        public string Version
        {
            get => _version;
            set => Notifier.SetProperty(ref _version, value);
        }

        #endregion
        #region Public methods

        #endregion
        #region Protected methods

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);
            fields.ForType<CasePropertiesBase<TSelf>>()
                .Add("AutoId", r => r.AutoId, (r, v) => r.AutoId = v, DataKeyField.PrimaryKey)
                .Add("Version", r => r.Version, (r, v) => r.Version = v);
        }

        #endregion
        #region Overrides

        /// <summary>
        /// Sealed so subclasses cannot point the primary key at anything other than AutoId.
        /// </summary>
        public sealed override int PrimaryKey
        {
            get => AutoId;
            set
            {
                AutoId = value;
                OnPropertyChanged(nameof(PrimaryKey));
            }
        }

        #endregion

    }
}
