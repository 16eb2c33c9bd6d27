namespace OblaRo.IO
{
    /// <summary>
    /// Indicates the type of <see cref="IFile"/>
    /// </summary>
    public enum FilesystemItemType
    {
        /// <summary>
        /// Unknown is zero, so an unset item type reads as unknown.
        /// </summary>
        Unknown = 0,
        Host,
        Volume,
        Folder,
        File,
        Other
    }
}
