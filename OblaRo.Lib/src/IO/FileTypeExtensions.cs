namespace OblaRo.IO
{
    public static class FileTypeExtensions
    {
        /// <summary>
        /// Gets the file extension for this format. This is a lowercase value, in the form '.extension'
        /// </summary>
        public static string                                                            ToFileExtension(this FileType f)                                                 => "." + f.ToString().ToLower();
    }
}
