using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Selects the media records of one level that lie in the range.
/// </summary>
public delegate Task<IReadOnlyArray<TRecord>> RecordFinderSource<TRecord>(IRecordRange range)
    where TRecord : class, IMediaRecord;
