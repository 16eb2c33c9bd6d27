namespace OblaRo.Data;

/// <summary>
/// How the filters of a <see cref="RecordFilterList"/> combine.
/// </summary>
public enum RecordFilterCombineMethod
{
    /// <summary>
    /// A record must match every filter.
    /// </summary>
    And = 0,

    /// <summary>
    /// A record must match at least one filter.
    /// </summary>
    Or = 1,
}
