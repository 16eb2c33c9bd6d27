using System;

namespace OblaRo.IO
{
    /// <summary>
    /// Indicates the operation(s) to perform when preparing a path with <see cref="IFileManager.PreparePath(string, PathPrepareFlags)"/>.
    /// </summary>
    [Flags]
    public enum PathPrepareFlags
    {
        /// <summary>
        /// No preparation is applied; the path is returned as given.
        /// </summary>
        None = 0,

        /// <summary>
        /// Indicates that the path should be converted if possible to Microsoft's short path format.
        /// </summary>
        PreferShortNames = 1 << 0,

        /// <summary>
        /// Indicates that the path will be executed, which will affect how macros are expanded.
        /// </summary>
        IsExecutable = 1 << 1
    }
}
