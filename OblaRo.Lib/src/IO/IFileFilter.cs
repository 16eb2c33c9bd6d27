namespace OblaRo.IO
{
    /// <summary>
    /// Filter describing which file types a file dialog accepts.
    /// </summary>
    public interface IFileFilter
    {
        /// <summary>
        /// Gets a flag indicating whether the filter specifies a default extension.
        /// </summary>
        bool HasDefaultExtension { get; }

        /// <summary>
        /// Gets the default extension to use when none is specified.
        /// </summary>
        string DefaultExtension { get; }
    }
}
