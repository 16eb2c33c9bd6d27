namespace OblaRo.IO
{
    /// <summary>
    /// Represents an unmanageable type of file in the file system.
    /// </summary>
    public class UnknownFile : FileBase
    {
        /// <summary>
        /// Initializes a class instance.
        /// </summary>
        /// <param name="path">The file path.</param>
        /// <param name="fileManager">Performs actions on the file system, such as Create, Copy, Delete, etc.</param>
        public UnknownFile(string path, IFileManager fileManager) : base(path, fileManager)
        {
        }
    }
}
