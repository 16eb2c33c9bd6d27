using OblaRo.Collections;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.IO
{
    /// <summary>
    /// Represents a serializable list of <see cref="FileFilter"/> items that are used by file dialogs.
    /// </summary>
    public class FileFilterList : List<FileFilter>, IFileFilter
    {
        #region Constructors

        /// <summary>
        /// Initializes a class instance.
        /// </summary>
        public FileFilterList()
        {
        }

        #endregion
        #region Methods

        /// <inheritdoc />
        public override string ToString()
        {
            // Entries are joined with "|", the separator file dialog filter strings use between
            // entries.
            return string.Join("|", this);
        }

        private string GetDefaultExtension()
        {
            return this.FirstOrDefault(f => f.HasDefaultExtension)?.DefaultExtension 
                ?? FileFilter.AllFilesExtension;
        }

        #endregion
        #region Properties

        /// <inheritdoc />
        public bool HasDefaultExtension => !string.IsNullOrWhiteSpace(DefaultExtension?.Trim('.'));

        /// <summary>
        /// Starts as the all-files extension, so the getter falls back to the first filter's
        /// default only after this is set to null.
        /// </summary>
        private string _defaultExtension = FileFilter.AllFilesExtension;

        /// <inheritdoc />
        public string DefaultExtension 
        { 
            // A null field means the extension is derived from the first filter that defines one,
            // with the all-files extension as the last resort.
            get => _defaultExtension ?? GetDefaultExtension();
            set => _defaultExtension = value;
        }

        #endregion
    }

}
