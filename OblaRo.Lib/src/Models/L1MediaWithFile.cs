using System;
using System.Linq;
using OblaRo.Data;

namespace OblaRo.Models
{
    /// <summary>
    /// Base class for all L1 (media collection) records that have an associated binary asset
    /// </summary>
    public abstract class L1MediaWithFile<TSelf, TAttr, TChild> : L1Media<TSelf, TAttr, TChild>, IL1MediaWithFile
        where TSelf : L1MediaWithFile<TSelf, TAttr, TChild>
        where TAttr : MediaAttributes<TAttr>, new()
        where TChild : class, IL2Media
    {
        #region Constructors

        /// <summary>
        /// Instantiates a new L1 Media with File instance
        /// </summary>
        /// <param name="mediaType">The media type of this record</param>
        /// <param name="dataContext">The data context instance</param>
        protected L1MediaWithFile(MediaType mediaType, IDataContext dataContext) : base(mediaType, dataContext)
        {
        }

        #endregion // Constructors

        #region Accessors

        /// <summary>
        /// Delegates to MediaRecord so L1 records share one lookup rule.
        /// </summary>
        public virtual bool TryFindExistingMediaPath(out string absolutePath)
        {
            return MediaRecord.TryFindExistingMediaPath(this, out absolutePath);
        }

        /// <summary>
        /// Gets the path to the parent media folder.  This folder may or may not exist
        /// </summary>
        /// <returns>The absolute path</returns>
        public virtual string GetAbsoluteFolderPath()
        {
            return this.DataContext.GetAbsoluteFolderPath(this);
        }

        /// <summary>
        /// Gets the absolute path to the media's primary file
        /// </summary>
        /// <returns>The absolute path</returns>
        public virtual string GetAbsoluteFilePath()
        {
            return this.DataContext.GetAbsoluteFilePath(this);
        }

        /// <summary>
        /// Gets the relative path to the media folder, usually from the base media folder
        /// </summary>
        /// <returns>The relative path</returns>
        public virtual string GetRelativeFolderPath()
        {
            return MediaRecord.GetRelativeFolderPath(this);
        }

        /// <summary>
        /// Gets the relative path to the media file, usually from the base media folder
        /// </summary>
        /// <returns>The relative path</returns>
        public virtual string GetRelativeFilePath()
        {
            return MediaRecord.GetRelativeFilePath(this);
        }
        #endregion // Accessors

        #region Ranged Property Overrides

        public override IMediaSourceRecord MediaSourceRecord
        {
            // The first child that is a media source is used; null when no child is one.
            get => this.Children.OfType<IMediaSourceRecord>().FirstOrDefault();
        }

        #endregion // Ranged Property Overrides

        #region Public Properties

        /// <summary>
        /// Checks the disk on every read; no result is cached.
        /// </summary>
        public bool FileExists => this.DataContext.FileManager.IsFile(this.GetAbsoluteFilePath());

        public bool IsFileShared
        {
            // True only when the IsFileShared bit is set; other flag bits are unaffected by the
            // setter.
            get => (this.Flags & L1Flags.IsFileShared) == L1Flags.IsFileShared;

            set
            {
                if (value)
                    this.Flags |= L1Flags.IsFileShared;
                else
                    this.Flags &= ~L1Flags.IsFileShared;

                // Raised on every set, even when the bit was already in that state.
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// By default a record owns its file exactly when the file is shared; subclasses can
        /// override.
        /// </summary>
        public virtual bool OwnsFile => IsFileShared;

        #endregion // Public Properties
    }
}
