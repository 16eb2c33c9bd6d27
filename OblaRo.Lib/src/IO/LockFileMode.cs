namespace OblaRo.IO
{
    /// <summary>
    /// Indicates the method by which a lock file will be opened.
    /// </summary>
    public enum LockFileMode
    {
        /// <summary>
        /// Specifies that exclusive write access will be granted.
        /// </summary>
        WriteExclusive,

        /// <summary>
        /// Specifies that shared read access will be granted.
        /// </summary>
        ReadShared,

        ReadWrite = WriteExclusive,

        ReadOnly = ReadShared
    }
}
