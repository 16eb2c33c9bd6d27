namespace OblaRo.IO
{
    /// <summary>
    /// Represents the metadata and status of a file.
    /// </summary>
    public interface IFile : IHasPath, IEquivalence
    {
        /// <summary>
        /// File manager that created this file and performs operations on it.
        /// </summary>
        IFileManager FileManager { get; }

        bool Exists { get; }

        /// <summary>
        /// True when another process holds the file open.
        /// </summary>
        bool IsFileInUse { get; }

        /// <summary>
        /// Gets the name of the file.
        /// <para>If the <see cref="IFile"/> IsFolder, this is the name of the folder.</para>
        /// </summary>
        string Filename { get; }

        /// <summary>
        /// Gets the size of the file in bytes.
        /// </summary>
        long FileSize { get; }
    }
}
