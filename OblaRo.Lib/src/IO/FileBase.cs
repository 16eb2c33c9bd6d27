using OblaRo.Collections;
using System.IO;
using System.Threading;

namespace OblaRo.IO
{
    /// <summary>
    /// Represents a file stored on a fixed or removable disk.
    /// </summary>
    public abstract class FileBase : ObservableObject, IFile
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="FileBase"/> class. 
        /// This constructor is protected so that it may be accessed only 
        /// by derived classes since this class is abstract and may not be instantiated.
        /// </summary>
        /// <param name="path">The file path.</param>
        /// <param name="fileManager">Performs actions on the file system, such as Create, Copy, Delete, etc.</param>
        protected FileBase(string path, IFileManager fileManager)
        {
            // FileManager must be assigned before Path, because path preparation goes through it.
            FileManager = fileManager;
            Path = FileManager.PreparePath(path, PathPrepareFlags.None);
            Filename = System.IO.Path.GetFileName(Path);
        }

        #endregion
        #region Methods

        /// <inheritdoc />
        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (other is not FileBase otherFile)
            {
                return false;
            }

            // Equality uses the file manager's path comparer, so the comparer decides case
            // sensitivity. The concrete file types of the two objects are not compared.
            return FileManager.Paths.Comparer.Equals(Path, otherFile.Path);
        }

        /// <summary>
        /// Verifies that the file is readable, and throws a <see cref="FileNotFoundException"/> if it is not.
        /// </summary>
        protected virtual void VerifyFile(CancellationToken token = default)
        {
            // Only existence is checked here. A file that exists but is locked passes.
            if (!Exists)
            {
                throw new FileNotFoundException("Invalid file path.", Path);
            }
        }

        #endregion
        #region Properties

        /// <summary>
        /// Gets a value that performs actions on the file system, such as Create, Copy, Delete, etc.
        /// </summary>
        public IFileManager FileManager { get; }

        /// <inheritdoc />
        public bool IsFileInUse => FileManager.IsFileInUse(Path);

        /// <summary>
        /// Gets a value indicating whether the file exists.
        /// </summary>
        public bool Exists => FileManager.IsFile(Path);

        /// <summary>
        /// Gets the file path.
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// Gets only the file's filename portion of <see cref="Path"/>.
        /// </summary>
        public string Filename { get; }

        /// <summary>
        /// Gets the size of the file at <see cref="Path"/>, if it exists.
        /// If the file does not exist, the value is 0.
        /// </summary>
        public long FileSize => Exists ? new FileInfo(Path).Length : 0L;

        #endregion
    }
}
