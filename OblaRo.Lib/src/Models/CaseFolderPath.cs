/*
 * Holds a case folder, a path string and a relative flag. Each setter raises change notification
 * through Notifier, and all three are registered as named serializable fields. IsEquivalent
 * compares the three values rather than object identity.
 */
using OblaRo.Data;

namespace OblaRo.Models
{
    public class CaseFolderPath : SerializableObject<CaseFolderPath>
    {
        #region Constructors

        public CaseFolderPath() : base(DataObjectType.Unknown) { }

        #endregion
        #region Fields

        private CaseFolder _folder;
        private string _path;
        private bool _isRelative;

        #endregion
        #region Accessors

        public CaseFolder Folder
        {
            get => _folder;
            set => Notifier.SetProperty(ref _folder, value);
        }

        public string Path
        {
            get => _path;
            set => Notifier.SetProperty(ref _path, value);
        }

        public bool IsRelative
        {
            get => _isRelative;
            set => Notifier.SetProperty(ref _isRelative, value);
        }

        #endregion
        #region Public methods

        /// <summary>
        /// Equivalence needs Folder equal under !=, Path matching without regard to case, and the
        /// same IsRelative. For example, "Docs" and "docs" match. A null Path on the other object
        /// always fails, even when this Path is null as well.
        /// </summary>
        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (!(other is CaseFolderPath ocfp)) return false;
            if (ocfp.Folder != this.Folder) return false;
            if (ocfp.Path?.Equals(this.Path, System.StringComparison.OrdinalIgnoreCase) != true) return false;
            if (ocfp.IsRelative != this.IsRelative) return false;
            return true;
        }

        #endregion
        #region Protected methods

        /// <summary>
        /// Base fields are registered first. Each name is then paired with its getter and setter.
        /// </summary>
        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);
            fields.ForType<CaseFolderPath>()
                .Add("Folder", r => r.Folder, (r, v) => r.Folder = v)
                .Add("Path", r => r.Path, (r, v) => r.Path = v)
                .Add("IsRelative", r => r.IsRelative, (r, v) => r.IsRelative = v);
        }

        #endregion

    }
}
