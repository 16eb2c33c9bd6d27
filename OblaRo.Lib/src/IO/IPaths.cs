namespace OblaRo.IO
{
    /// <summary>
    /// Provides applications paths and helps <see cref="IFileManager"/> manipualte path strings.
    /// Intended for use by <see cref="IFileManager"/>.
    /// Cannot use the <see cref="IRepository"/> db access because this interface gets used during <see cref="ApplicationSettings"/> load.
    /// </summary>
    public interface IPaths : IAppPaths, ISystemPaths
    {
        /// <summary>
        /// Gets the <see cref="IPathComparer"/> that is to be used when comparing file paths.
        /// </summary>
        IPathComparer Comparer { get; }
    }
}
