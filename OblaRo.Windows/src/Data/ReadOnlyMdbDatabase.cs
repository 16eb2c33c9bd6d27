/*
 * Serves records from a file database in read-only mode. Reads go through OpenReader, which opens
 * a new MdbReader per call from the source's location and field names plus this database's Path
 * and FileManager. Count and Select scan rows in order and build each record with
 * source.CreateRecord. Writes, schema changes and commits throw InvalidOperationException, and
 * several other members throw NotImplementedException. BeginTransaction hands out a no-op
 * transaction, so callers can still bracket reads in a transaction.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;

namespace OblaRo.Windows.Data;

[ServiceRegistration(ServiceInstanceScope.Global, typeof(IReadOnlyMdbDatabase))]
public class ReadOnlyMdbDatabase : FileDatabase, IReadOnlyMdbDatabase
{
    public ReadOnlyMdbDatabase(string path, DatabaseSettings settings, IDataContext dataContext)
        : base(path, settings, dataContext)
    {
        // Set once the base constructor has run, so the instance reports itself as read-only from
        // the start.
        IsReadOnly = true;
    }

    public override string GetLastIdExpression()
    {
        throw new InvalidOperationException();
    }

    public override string GetLowerExpression(string fieldName)
    {
        throw new NotImplementedException();
    }

    public override bool HasColumn(IRecordSource source, string columnName, CancellationToken token)
    {
        throw new NotImplementedException();
    }

    public override void AddTextColumn(IRecordSource source, string columnName, int? length, CancellationToken token)
    {
        throw new InvalidOperationException();
    }

    public override void AddIntegerColumn(IRecordSource source, string columnName, bool nullable, int? defaultValue, CancellationToken token)
    {
        throw new InvalidOperationException();
    }

    public override Dictionary<int, TValue> SelectFieldByPrimaryKey<TValue>(ITransaction txn, IRecordSource source, string fieldName, IRecordRange range, CancellationToken token)
    {
        throw new InvalidOperationException();
    }

    public override IReadOnlyArray<IRecord> Update(ITransaction txn, IRecordSource source, IReadOnlyArray<IRecord> records, CancellationToken token)
    {
        throw new InvalidOperationException();
    }

    public override IReadOnlyArray<IRecord> Insert(ITransaction txn, IRecordSource source, IReadOnlyArray<IRecord> records, CancellationToken token)
    {
        throw new InvalidOperationException();
    }

    public override void Delete(ITransaction txn, IRecordSource source, IReadOnlyArray<int> primaryKeys, CancellationToken token)
    {
        throw new InvalidOperationException();
    }

    public override int Count(ITransaction txn, IRecordSource source, IRecordFilter filter, CancellationToken token)
    {
        // The using declaration disposes the reader when the method returns.
        using var reader = OpenReader(source);

        var count = 0;

        while (reader.Read())
        {
            // A null filter counts every row without building a record; otherwise each row becomes
            // a record and is tested, so three rows with two matches return 2.
            if (filter == null || filter.IsMatch(source.CreateRecord(reader)))
            {
                count++;
            }
        }

        return count;
    }

    public override IReadOnlyArray<IRecord> Select(ITransaction txn, IRecordSource source, IRecordRange range, IExecutionStatus status)
    {
        var list = new List<IRecord>();

        // Starts at zero because the list is still empty, and counts the records added so far.
        var rangeMaxIndex = list.Count;
        // A null range means no limit.
        var maxCount = range?.MaxCount ?? int.MaxValue;

        using var reader = OpenReader(source);

        while (reader.Read())
        {
            var record = source.CreateRecord(reader);

            list.Add(record);

            rangeMaxIndex++;

            // For example, MaxCount 3 breaks right after the third record, giving 3 records. A
            // MaxCount of zero or less fails the first test and reads every row.
            if (maxCount > 0 && rangeMaxIndex >= maxCount)
            {
                break;
            }
        }

        return list.AsReadOnlyArray();
    }

    public override ITransaction BeginTransaction(DatabaseAccess access, bool disallowRetries = false, int? userId = null, int? transactionId = null)
	{
        // A null userId becomes 0. The result has nothing to commit and its Dispose does nothing.
        return new DummyTransaction(this, userId ?? 0);
	}

    public override void CommitTransaction(ITransaction transaction)
    {
        throw new InvalidOperationException();
    }

    /// <summary>
    /// Each call opens a new reader, and the caller must dispose it.
    /// </summary>
    private MdbReader OpenReader(IRecordSource source)
    {
        return new MdbReader(source.Location.ToString(), source.FieldInfo.AllFieldNames, Path, FileManager);
    }

    public override Dictionary<int, int> SelectMaxByParentKey(ITransaction txn, IChildSource source, string fieldNameMax, int[] parentKeys, CancellationToken token)
    {
        throw new InvalidOperationException();
    }

    public override Dictionary<int, int> SelectCountByParentKey(ITransaction txn, IChildSource source, int[] parentKeys, CancellationToken token)
    {
        throw new InvalidOperationException();
    }

    protected override IDbConnection CreateConnection(DatabaseAccess access)
    {
        throw new NotImplementedException();
    }

    public override IAsyncEnumerable<IRecord> SelectAsync(ITransaction txn, IRecordSource source, IRecordRange range, IExecutionStatus status)
    {
        throw new NotImplementedException();
    }

    private class DummyTransaction : ITransaction
	{
        private static int _nextId;
        /// <summary>
        /// Pre-increments a counter shared by all instances, so the first transaction gets Id 1 and
        /// later ones count upward.
        /// </summary>
        public static int NextId => ++_nextId;

        public DummyTransaction(ITransactionSource s, int userId)
		{
            UserId = userId;
            Id = NextId;
            Source = s;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// All three flags are false: the transaction cannot be retried, cannot write and never
        /// commits.
        /// </summary>
        public bool IsRetryAllowed => false;

        public bool IsWriteable => false;

        public bool IsAnyCommitted => false;

        public int Id { get; }

        public int UserId { get; }

        public ITransactionSource Source { get; }
    }
}
