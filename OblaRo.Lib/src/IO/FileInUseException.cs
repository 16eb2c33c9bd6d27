namespace OblaRo.IO
{
    /// <summary>
    /// Exception thrown when a file I/O operation fails because the file is used by another process
    /// </summary>
    public class FileInUseException : IOException
    {
        /// <summary>
        /// Uses a fixed message, so callers can't tell which file or operation was involved.
        /// </summary>
        public FileInUseException() : base("The file is in use by another operation.") { }
    }
}
