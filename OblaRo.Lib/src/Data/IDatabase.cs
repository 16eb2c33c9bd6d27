using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.Data;

/// <summary>
/// Reads and writes the records of record sources; every call runs inside a transaction that the
/// database opened.
/// </summary>
public interface IDatabase : ITransactionSource
{
    /// <summary>
    /// Counts the records of the source, narrowed by the filter when one is given.
    /// </summary>
    int Count(ITransaction txn, IRecordSource source, IRecordFilter? filter = null, CancellationToken token = default);

    Dictionary<int, TValue> SelectFieldByPrimaryKey<TValue>(ITransaction txn, IRecordSource source, string fieldName, IRecordRange? range = null, CancellationToken token = default);

    Dictionary<int, int> SelectMaxByParentKey(ITransaction txn, IChildSource source, string fieldNameMax, int[] parentKeys, CancellationToken token = default);

    Dictionary<int, int> SelectCountByParentKey(ITransaction txn, IChildSource source, int[] parentKeys, CancellationToken token = default);

    IReadOnlyArray<IRecord> Select(ITransaction txn, IRecordSource source, IRecordRange range, IExecutionStatus status);

    IReadOnlyArray<IRecord> Select(ITransaction txn, IRecordSource source, IRecordRange range, CancellationToken token = default);

    IAsyncEnumerable<IRecord> SelectAsync(ITransaction txn, IRecordSource source, IRecordRange range, IExecutionStatus status);

    IAsyncEnumerable<IRecord> SelectAsync(ITransaction txn, IRecordSource source, IRecordRange range, CancellationToken token = default);

    IReadOnlyArray<IRecord> Update(ITransaction txn, IRecordSource source, IReadOnlyArray<IRecord> records, CancellationToken token = default);

    /// <summary>
    /// Inserts the records and sets the primary key that the database gave each of them.
    /// </summary>
    IReadOnlyArray<IRecord> Insert(ITransaction txn, IRecordSource source, IReadOnlyArray<IRecord> records, CancellationToken token = default);

    void Delete(ITransaction txn, IRecordSource source, IReadOnlyArray<int> primaryKeys, CancellationToken token = default);

    bool HasColumn(IRecordSource source, string columnName, CancellationToken token = default);

    void AddTextColumn(IRecordSource source, string columnName, int? length = null, CancellationToken token = default);

    void AddIntegerColumn(IRecordSource source, string columnName, bool nullable, int? defaultValue, CancellationToken token = default);

    void AddDateTimeColumn(IRecordSource source, string columnName, CancellationToken token = default);
}
