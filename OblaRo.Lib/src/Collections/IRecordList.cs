using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.Collections;

/// <summary>
/// An observable list of records, indexed by primary key.
/// </summary>
public interface IRecordList : IIndexedList
{
    new IReadOnlyArray<IRecord> ReadOnly { get; }
}

/// <summary>
/// An observable list of records of type <typeparamref name="TRecord"/> that can be searched by
/// key, filter and media id.
/// </summary>
public interface IRecordList<TRecord> : IObservableList<TRecord>, IRecordList, IMediaFinder
    where TRecord : class, IRecord
{
    new IReadOnlyArray<TRecord> ReadOnly { get; }

    TRecord? FindByPrimaryKey(int key);

    TResult? FindByPrimaryKey<TResult>(int key) where TResult : class, IRecord;

    IReadOnlyList<TRecord> FindByPrimaryKey(IReadOnlyArray<int> keys);

    IReadOnlyList<TRecord> Find(IRecordFilter? filter, bool removeUnmatched = false);

    Task<IReadOnlyArray<TResult>> Select<TResult>(IRecordRange? range = null) where TResult : class, IRecord;
}
