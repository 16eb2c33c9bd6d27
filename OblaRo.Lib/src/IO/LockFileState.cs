namespace OblaRo.IO
{
    /// <summary>
    /// Cycle of a lock file: None, Acquiring, Acquired, Releasing, then back to None.
    /// </summary>
    public enum LockFileState
    {
        /// <summary>
        /// Indicates that the lock file is not open and is not attempting to open.
        /// </summary>
        None,

        /// <summary>
        /// Indicates that an attempt is in progress to open the lock file.
        /// </summary>
        Acquiring,

        /// <summary>
        /// Indicates that the lock file has been opened and is ready to use.
        /// </summary>
        Acquired,

        /// <summary>
        /// Indicates that the lock file is in the process of closing.
        /// </summary>
        Releasing
    }
}
