namespace OblaRo.IO
{
    /// <summary>
    /// Provides system-related paths.
    /// </summary>
    public interface ISystemPaths
    {
        /// <summary>
        /// Gets the path to the current user's Desktop folder.
        /// </summary>
        string DesktopFolder { get; }

        /// <summary>
        /// Gets the path that contains temporary files.
        /// </summary>
        string TempFolder { get; }
    }
}
