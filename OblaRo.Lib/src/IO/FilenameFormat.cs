namespace OblaRo.IO
{
    /// <summary>
    /// Indicates the format of a filename.
    /// </summary>
    public enum FilenameFormat
    {
        /// <summary>
        /// Specifies an unrecognized format.
        /// </summary>
        Unknown,

        /// <summary>
        /// Specifies that the name format is like "1-designation-filtered.txt".
        /// </summary>
        Id,

        /// <summary>
        /// Specifies that the name format is like "1-designation-filtered-Name.txt".
        /// </summary>
        IdName,

        /// <summary>
        /// Specifies that the name format is like "Name.txt".
        /// </summary>
        Name,

        /// <summary>
        /// Specifies that the name format is like "02.18.19.txt".
        /// </summary>
        Original
    }
}
