namespace OblaRo.IO
{
    /// <summary>
    /// Indicates the format type of a file.
    /// </summary>
    public enum FileType
    {
        /// <summary>
        /// Unknown is zero, so a default value means the type has not been detected.
        /// </summary>
        Unknown = 0,
        Docx,
        Mdb,
        Pdf,
        Txt,
        Xlsx,
        Xml,
    }
}
