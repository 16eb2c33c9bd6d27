namespace OblaRo.IO
{
    /// <summary>
    /// Outcome of processing one file, for display to the user.
    /// </summary>
    public interface IFileStatus
    {
        /// <summary>
        /// Gets a one-line "to the point" summary of the error (or success), i.e. "This is the event message".
        /// </summary>
        string Summary { get; }

        /// <summary>
        /// Gets an elaboration on the <see cref="Summary"/>, ending with a period and terse instructions (or "targeted advice" if appropriate, e.g. "you need to scroll more").
        /// </summary>
        string Message { get; }

        string Filename { get; }

        string Path { get; }
    }

    /// <summary>
    /// Status that can point to the line in a text file where a problem occurred.
    /// </summary>
    public interface ITextFileStatus : IFileStatus
    {
        int? LineNumber { get; }
    }
}
