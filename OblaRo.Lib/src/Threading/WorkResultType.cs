namespace OblaRo.Threading;

/// <summary>
/// Indicates what the <see cref="IExecutionStatus.Results"/> will contain.
/// </summary>
public enum WorkResultType
{
    /// <summary>
    /// Default value, no results.
    /// </summary>
    None,

    /// <summary>
    /// Commonly used with validation, load, save, import and similar operations.
    /// Contains one or more file system paths for files that were either not
    /// found or did not conform to expected/permitted content.
    /// </summary>
    Path,

    /// <summary>
    /// Commonly used with processing and export operations, typically describing
    /// a job status, the number of items processed, failures, etc.
    /// Contains similar information that might be displayed in a modal dialog.
    /// </summary>
    Status,
}
