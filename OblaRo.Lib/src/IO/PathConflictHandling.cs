namespace OblaRo.IO
{
    /// <summary>
    /// Indicates how to handle a path that conflicts (is not unique) with other path or file name(s).
    /// </summary>
    public enum PathConflictHandling
    {
        /// <summary>
        /// Indicates that a custom path should be generated to resolve the conflict.
        /// </summary>
        Unknown,

        /// <summary>
        /// Indicates that the existing path take priority, deleting the existing file or paths that conflict.
        /// </summary>
        OverwriteExisting,

        /// <summary>
        /// Indicates that the existing paths take priority, so the new path will need to have a different name by adding a number suffix to the end of the filename.
        /// </summary>
        IncrementPath
    }
}
