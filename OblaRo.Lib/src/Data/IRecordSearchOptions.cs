namespace OblaRo.Data;

/// <summary>
/// What a record search looks for: the query text, how closely names must match it, the kinds of
/// record to search, and which results to return.
/// </summary>
public interface IRecordSearchOptions
{
    string? Query { get; }

    RecordSearchQueryMatchLevel QueryMatchLevel { get; }

    IReadOnlyList<RecordSearchFilter> Filters { get; }

    /// <summary>
    /// Gets the range of result positions to return.
    /// </summary>
    RangeI ResultRange { get; }

    bool AdmittedMediaOnly { get; }
}
