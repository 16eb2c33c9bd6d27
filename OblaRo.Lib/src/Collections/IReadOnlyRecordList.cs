using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.Collections;

/// <summary>
/// A list of records that can be read and searched by key, filter and media id, but not changed.
/// </summary>
public interface IReadOnlyRecordList<TRecord> : IReadOnlyObservableList<TRecord>, IMediaFinder
    where TRecord : class, IRecord
{
    TRecord? FindByPrimaryKey(int key);

    TResult? FindByPrimaryKey<TResult>(int key) where TResult : class, IRecord;

    IReadOnlyList<TRecord> FindByPrimaryKey(IReadOnlyArray<int> keys);

    IReadOnlyList<TRecord> Find(IRecordFilter? filter, bool removeUnmatched = false);

    Task<IReadOnlyArray<TResult>> Select<TResult>(IRecordRange? range = null) where TResult : class, IRecord;
}
