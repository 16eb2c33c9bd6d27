/*
 * Stores and reads records through an ADO.NET connection by building SQL text for counts, grouped
 * aggregates, keyed field reads, full-record selects, updates, inserts, deletes and column
 * additions. Each data method first resolves the caller's transaction through GetDb into its
 * connection and IDbTransaction, then creates a command on that transaction and runs it. In a
 * finally block it reports the run to LogPerformance, which only writes a log entry when the run
 * took over five seconds. Delete records keys in a map shared under SyncLock, and both select
 * paths drop any record that IsDeleted finds there with a committed transaction. Subclasses supply
 * the provider's parameter type and cancellation watching, and may override parameter conversion
 * and SQL generation.
 */
using System.Data;
using System.Runtime.CompilerServices;
using OblaRo.Collections;
using OblaRo.Diagnostics;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using RangeI = OblaRo.RangeI;

namespace OblaRo.Data;

/// <summary>
/// Subclasses must implement WatchForCancellation and the parameterless CreateParameter.
/// Transactions from BeginTransaction are the only ones GetDb accepts, so every data method here
/// needs one.
/// </summary>
public abstract class SqlFileDatabase : FileDatabase
{
    /// <summary>
    /// Keys of records deleted through this instance, each with the transaction that deleted it.
    /// A key hides its record only once that transaction has committed, so a delete rolled back,
    /// as after a DELETE that threw, hides nothing. Read and written only under SyncLock.
    /// </summary>
    private readonly Dictionary<RecordKey, Transaction> _deleted = new();

    protected SqlFileDatabase(string path, DatabaseSettings settings, IDataExpressionProvider expressions, IDataContext dataContext) : base(path, settings, expressions, dataContext)
    {
    }

    /// <summary>
    /// BeginTransaction uses this level for any access other than ReadWrite, including Unspecified.
    /// </summary>
    protected IsolationLevel ReadIsolationLevel { get; set; } = IsolationLevel.ReadUncommitted;
    /// <summary>
    /// Used by BeginTransaction only when the access is DatabaseAccess.ReadWrite.
    /// </summary>
    protected IsolationLevel WriteIsolationLevel { get; set; } = IsolationLevel.Serializable;
    protected int MaxInArgumentCount { get; set; } = 1_000;
    protected int MaxIndexableLikeCount { get; set; } = 25;

    /// <summary>
    /// Counts matching rows with a single SELECT count(*). A filter that excludes all records
    /// returns 0 before any transaction is resolved or SQL is built.
    /// </summary>
    public override int Count(ITransaction? transaction, IRecordSource source, IRecordFilter? filter, CancellationToken token = default)
    {
        Guard.IsTrue(filter == null || filter.IsValidForSource(source), "isValidFilterSource");

        if (filter is { ExcludesAllRecords: true })
            return 0;

        GetDb(transaction, out IDbConnection conn, out IDbTransaction txn);
        using IDbCommand? cmd = txn.CreateCommand();

        var start = DateTime.Now;
        var success = 0;
        try
        {
            // Wrapping the filter in a RecordRange lets the shared CreateCountSql build the WHERE
            // clause.
            cmd.CommandText = CreateCountSql(source.Location, new RecordRange(filter));
            // Convert.ToInt32 accepts whichever numeric type the provider returns for count(*),
            // for example a long.
            var count = Convert.ToInt32(cmd.ExecuteScalar());
            success = 1;
            return count;
        }
        finally
        {
            // success is 0 or 1, so a slow run is logged as 0/1 when the scalar threw and 1/1
            // otherwise.
            LogPerformance(cmd, start, new FractionI(success, 1));
        }
    }

    /// <summary>
    /// Maps each parent key to the largest value of fieldNameMax among its child rows, using SELECT
    /// parentKey, MAX(field) ... GROUP BY parentKey. A parent with no child rows is missing from
    /// the result rather than mapped to a value.
    /// </summary>
    public override Dictionary<int, int> SelectMaxByParentKey(ITransaction? transaction, IChildSource source, string fieldNameMax, int[] parentKeys,
        CancellationToken token = default)
    {
        var results = new Dictionary<int, int>();
        DataFieldInfo? keyField = source.FieldInfo.ParentForeignKeyField;
        Guard.IsNotNull(keyField, "parentKeyField");
        Guard.IsNotNull(source.FieldInfo[fieldNameMax], "field");

        GetDb(transaction, out IDbConnection conn, out IDbTransaction txn);
        using IDbCommand? cmd = txn.CreateCommand();

        // The filter restricts rows to the given parent keys. If it reports that it excludes all
        // records, the empty dictionary is returned and no SQL runs.
        var range = new RecordRange(new ParentKeyInFilter(source, parentKeys));
        if (range is { Filter.ExcludesAllRecords: true })
            return results;

        var fieldNames = new[] { keyField.Name, Expr.Max(fieldNameMax) }.AsReadOnlyArray();
        var groupField = keyField.Name;
        cmd.CommandText = CreateSelectSql(fieldNames, source.Location, range, groupField);

        var start = DateTime.Now;
        var success = 0;
        try
        {
            using IDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Rows whose parent key is null form their own group and are skipped.
                if (!reader.IsDBNull(0))
                {
                    var parentKey = reader.GetInt32(0);
                    // GROUP BY should give one row per key, so a repeated key throws instead of
                    // overwriting.
                    if (results.ContainsKey(parentKey))
                        Guard.ThrowUnexpected();

                    var value = reader.GetInt32(1);
                    results.Add(parentKey, value);
                }
            }

            success = 1;
        }
        finally
        {
            LogPerformance(cmd, start, new FractionI(success, 1));
        }

        return results;
    }

    /// <summary>
    /// Same shape as SelectMaxByParentKey but with COUNT. For example, child rows with parent keys
    /// 7, 7 and 9, queried with parentKeys [7, 9, 11], give {7: 2, 9: 1}, and 11 is absent rather
    /// than 0.
    /// </summary>
    public override Dictionary<int, int> SelectCountByParentKey(ITransaction? transaction, IChildSource source, int[] parentKeys,
        CancellationToken token = default)
    {
        var results = new Dictionary<int, int>();
        DataFieldInfo? keyField = source.FieldInfo.ParentForeignKeyField;
        Guard.IsNotNull(keyField, "parentKeyField");

        // Here the exclusion check comes before GetDb, so an excluded filter returns without
        // validating the transaction.
        var range = new RecordRange(new ParentKeyInFilter(source, parentKeys));
        if (range is { Filter.ExcludesAllRecords: true })
            return results;

        GetDb(transaction, out IDbConnection conn, out IDbTransaction txn);
        using IDbCommand? cmd = txn.CreateCommand();

        var fieldNames = new[] { keyField.Name, Expr.Count() }.AsReadOnlyArray();
        var groupField = keyField.Name;
        cmd.CommandText = CreateSelectSql(fieldNames, source.Location, range, groupField);

        var start = DateTime.Now;
        var success = 0;
        try
        {
            using IDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                if (!reader.IsDBNull(0))
                {
                    var parentKey = reader.GetInt32(0);
                    if (results.ContainsKey(parentKey))
                        Guard.ThrowUnexpected();

                    var value = reader.GetInt32(1);
                    results.Add(parentKey, value);
                }
            }

            success = 1;
        }
        finally
        {
            LogPerformance(cmd, start, new FractionI(success, 1));
        }

        return results;
    }

    /// <summary>
    /// Maps each row's primary key to one field value converted to TValue. The SQL selects exactly
    /// two columns, the key first and the field second.
    /// </summary>
    public override Dictionary<int, TValue> SelectFieldByPrimaryKey<TValue>(ITransaction? transaction, IRecordSource source, string fieldName,
        IRecordRange? range, CancellationToken token = default)
    {
        // The filter-validity check runs only while a debugger is attached.
        if (Guard.IsDebuggerAttached)
            Guard.IsTrue(range == null || range.Filter?.IsValidForSource(source) != false, "isValidFilterSource");

        var result = new Dictionary<int, TValue>();
        if (range is { Filter.ExcludesAllRecords: true })
            return result;

        // The SQL is built from rangeClean, a Clone(false) copy of the range or a fresh
        // RecordRange when none is given. maxCount is still read from the caller's range.
        RecordRange rangeClean = range?.Clone(false) ?? new RecordRange();
        var skip = 0;
        // A null range gives int.MaxValue. A MaxCount of 0 or less disables the local cap, because
        // the check below requires maxCount > 0.
        var maxCount = range?.MaxCount ?? int.MaxValue;

        DataFieldInfo? field = source.FieldInfo[fieldName];
        Guard.IsNotNull(field, "field");

        GetDb(transaction, out IDbConnection conn, out IDbTransaction txn);
        using IDbCommand? cmd = txn.CreateCommand();

        IReadOnlyArray<string> fields = new[] {source.FieldInfo.PrimaryKeyField.Name, field.Name}.AsReadOnlyArray();
        cmd.CommandText = CreateSelectSql(fields, source.Location, rangeClean);

        var start = DateTime.Now;
        var success = 0;
        try
        {
            using IDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var rowKey = reader.GetInt32(0);
                if (result.ContainsKey(rowKey))
                    Guard.ThrowUnexpected();

                object? rowValue = null;
                // The raw column value must become a DataValue and then an instance of TValue. If
                // either step fails, the method throws instead of storing a default.
                if (!DataValue.TryCreate(reader[1], out DataValue value) || !value.TryCreateInstanceAs(typeof(TValue), out rowValue))
                    Guard.ThrowUnexpected();

                result.Add(rowKey, (TValue) rowValue!);

                // skip counts the rows added. For example, with maxCount 3 the loop stops after
                // the third row, whatever the query returned.
                skip++;
                if (maxCount > 0 && skip >= maxCount)
                    break;
            }

            success = 1;
        }
        finally
        {
            LogPerformance(cmd, start, new FractionI(success, 1));
        }

        return result;
    }

    /// <summary>
    /// Reads whole records into a list. If the range is long-running, a count query runs first to
    /// drive progress. The select then reads every field, skips rows that CreateRecord returns null
    /// for or that IsDeleted reports, and stops at maxCount. An OperationCanceledException is
    /// caught, so a cancelled select returns the records read so far instead of throwing.
    /// </summary>
    public override IReadOnlyArray<IRecord> Select(ITransaction? transaction, IRecordSource source, IRecordRange? range,
        IExecutionStatus? status = null)
    {
        var results = new List<IRecord>();
        var timer = PerformanceTimer.StartNew(source.Location);

        try
        {
            // An invalid filter first reaches Guard.Break and then fails the same condition in
            // Guard.IsTrue.
            if (range?.Filter?.IsValidForSource(source) == false)
                Guard.Break();

            Guard.IsTrue(range == null || range.Filter?.IsValidForSource(source) != false, "isValidFilterSource");
            if (range is {Filter.ExcludesAllRecords: true})
                return ReadOnlyArray<IRecord>.Empty;

            var skip = 0;
            var count = 0;
            var maxCount = range?.MaxCount ?? int.MaxValue;

            GetDb(transaction, out IDbConnection conn, out IDbTransaction txn);
            using IDbCommand? cmd = txn.CreateCommand();

            // The extra count query runs only for long-running ranges. Otherwise count stays 0 and
            // progress is never reported. For example, with count 200, the 50th kept record
            // reports SetPercentComplete(50, 200).
            if (range?.IsLongRunning == true)
            {
                cmd.CommandText = CreateCountSql(source.Location, range);
                count = Convert.ToInt32(cmd.ExecuteScalar());
            }

            cmd.CommandText = CreateSelectSql(source.FieldInfo.AllFieldNames, source.Location, range);
            // start is taken after the optional count query, so the logged time covers only the
            // select.
            var start = DateTime.Now;
            var success = 0;
            try
            {
                status.ThrowIfCancellationRequested();
                // The disposable from WatchForCancellation is kept for the reader's whole lifetime
                // and released when the block ends.
                using (WatchForCancellation(cmd, status?.CancellationToken ?? CancellationToken.None))
                {
                    using IDataReader reader = cmd.ExecuteReader();
                    timer.Mark("Connected to database");
                    // rowTimer is started and stopped around each row's handling. The time spent
                    // waiting in reader.Read falls outside it, and the total is reported as one
                    // accumulated mark.
                    var rowTimer = PerformanceTimer.Create(false, timer.Name + " (rows)");
                    while (reader.Read())
                    {
                        status.ThrowIfCancellationRequested();
                        
                        rowTimer.Start(false);
                        try
                        {
                            IRecord? record = source.CreateRecord(reader);
                            if (record == null)
                                continue;

                            if(IsDeleted(record))
                                continue;

                            results.Add(record);
                            // Only kept records advance skip, so null or deleted rows count
                            // neither toward maxCount nor toward progress.
                            skip++;
                            if(count > 0)
                                status?.SetPercentComplete(skip, count);

                            if (maxCount > 0 && skip >= maxCount)
                                break;
                        }
                        finally
                        {
                            rowTimer.Stop();
                        }
                    }
                    rowTimer.MarkAccumulated("Read complete.");
                    success = 1;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                // The rethrow keeps the original stack, and the finally still logs the run with
                // success 0.
                throw;
            }
            finally
            {
                LogPerformance(cmd, start, new FractionI(success, 1));
            }
        }
        finally
        {
            timer.Stop();
        }

        return results.AsReadOnlyArray();
    }

    /// <summary>
    /// A streaming form of Select that yields each record as it is read, with the same filter,
    /// deletion and maxCount rules. It has no timers, no performance log and no
    /// WatchForCancellation, and cancellation exceptions reach the consumer. The reader stays open
    /// until enumeration ends or the enumerator is disposed.
    /// </summary>
    public override async IAsyncEnumerable<IRecord> SelectAsync(ITransaction? transaction, IRecordSource source, IRecordRange? range, IExecutionStatus? status = null)
    {
        if (range?.Filter?.IsValidForSource(source) == false)
            Guard.Break();

        Guard.IsTrue(range == null || range.Filter?.IsValidForSource(source) != false, "isValidFilterSource");
        if (range is {Filter.ExcludesAllRecords: true})
            yield break;

        var skip = 0;
        var count = 0;
        var maxCount = range?.MaxCount ?? int.MaxValue;

        GetDb(transaction, out IDbConnection conn, out IDbTransaction txn);
        using IDbCommand? cmd = txn.CreateCommand();

        if (range?.IsLongRunning == true)
        {
            cmd.CommandText = CreateCountSql(source.Location, range);
            count = Convert.ToInt32(cmd.ExecuteScalar());
        }

        cmd.CommandText = CreateSelectSql(source.FieldInfo.AllFieldNames, source.Location, range);
        status.ThrowIfCancellationRequested();
        
        using IDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            status.ThrowIfCancellationRequested();

            IRecord? record = source.CreateRecord(reader);
            if (record == null)
                continue;

            if(IsDeleted(record))
                continue;

            // skip is raised before the yield, so a cap of 1 yields one record and then breaks
            // when the consumer resumes.
            skip++;

            yield return record;

            // Progress is reported only after the consumer asks for the next item.
            if(count > 0)
                status?.SetPercentComplete(skip, count);

            if (maxCount > 0 && skip >= maxCount)
                break;
        }

        // The only await is on a completed task, so every read runs synchronously between yields.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Writes back each distinct record through one UPDATE command that is reused with new
    /// parameter values per record. The input array itself is returned, not the distinct list.
    /// </summary>
    public override IReadOnlyArray<IRecord> Update(ITransaction? transaction, IRecordSource source, IReadOnlyArray<IRecord> records, CancellationToken token = default)
    {
        // Records that compare equal are written once. An empty input returns before any
        // transaction is resolved.
        var results = records.Distinct().ToList();
        if (results.Count == 0)
            return records;

        GetDb(transaction, out IDbConnection conn, out IDbTransaction txn);

        using IDbCommand cmd = txn.CreateCommand();
        IReadOnlyArray<DataFieldInfo> fields = source.FieldInfo.NonPrimaryKeyFields;
        // For example, fields Name and Age with key Id give UPDATE T SET [Name]=@Name, [Age]=@Age
        // WHERE [Id]=@Id.
        IEnumerable<string> assignments = fields.Select(f => "[" + f.Name + "]=@" + f.Name);
        string identifier = "[" + source.FieldInfo.PrimaryKeyField.Name + "]=@" + source.FieldInfo.PrimaryKeyField.Name;
        cmd.CommandText = $" UPDATE {source.Location} SET {assignments.Join(", ")} WHERE {identifier}";
        cmd.Prepare();

        // Parameter order matters: indexes 0 to fields.Count-1 follow fields, and the key
        // parameter comes last. The loop below fills them by these positions.
        foreach (DataFieldInfo field in fields)
            cmd.Parameters.Add(CreateParameter("@" + field.Name));

        cmd.Parameters.Add(CreateParameter("@" + source.FieldInfo.PrimaryKeyField.Name));

        var start = DateTime.Now;
        var success = 0;
        try
        {
            var obj = new DataObject();
            foreach (IRecord record in results)
            {
                // Clearing obj before each copy keeps values from the previous record from
                // carrying over.
                obj.Clear();
                record.CopyTo(obj);
                for (var ii = 0; ii < fields.Count; ii++)
                    SetParameterValue((IDbDataParameter) cmd.Parameters[ii]!, obj.Get(fields[ii].Name));

                SetParameterValue((IDbDataParameter) cmd.Parameters[fields.Count]!, obj.Get(source.FieldInfo.PrimaryKeyField.Name));

                cmd.ExecuteNonQuery();
                success++;
            }
        }
        finally
        {
            // The fraction shows how far the batch got. For example, 3/5 if the fourth of five
            // records threw.
            LogPerformance(cmd, start, new FractionI(success, results.Count));
        }

        return records;
    }

    /// <summary>
    /// Inserts each distinct record's non-key fields. Right after each insert it runs
    /// Expr.LastPrimaryKey on the same transaction to read the generated key. The two commands must
    /// stay paired in this order for each record.
    /// </summary>
    public override IReadOnlyArray<IRecord> Insert(ITransaction? transaction, IRecordSource source, IReadOnlyArray<IRecord> records, CancellationToken token = default)
    {
        var results = records.Distinct().ToList();
        if (results.Count == 0)
            return records;

        GetDb(transaction, out IDbConnection conn, out IDbTransaction txn);
        using IDbCommand queryCmd = txn.CreateCommand();
        queryCmd.CommandText = "SELECT " + Expr.LastPrimaryKey();
        queryCmd.Prepare();

        using IDbCommand cmd = txn.CreateCommand();
        IReadOnlyArray<DataFieldInfo> fields = source.FieldInfo.NonPrimaryKeyFields;
        cmd.CommandText = $"INSERT INTO {source.Location} (" +
                          $"  {fields.Select(c => "[" + c.Name + "]").Join(", ")}" +
                          ") VALUES (  " +
                          fields.Select(c => "@" + c.Name).Join(", ") +
                          ")";
        cmd.Prepare();
        foreach (DataFieldInfo field in fields)
            cmd.Parameters.Add(CreateParameter("@" + field.Name));

        var start = DateTime.Now;
        var success = 0;
        try
        {
            var obj = new DataObject();
            foreach (IRecord record in results)
            {
                obj.Clear();
                record.CopyTo(obj);
                for (var ii = 0; ii < fields.Count; ii++)
                    SetParameterValue((IDbDataParameter) cmd.Parameters[ii]!, obj.Get(fields[ii].Name));

                cmd.ExecuteNonQuery();

                // The generated key is written into the caller's record objects, and those same
                // instances are returned in the input array.
                record.PrimaryKey = Convert.ToInt32(queryCmd.ExecuteScalar()!);

                success++;
            }
        }
        finally
        {
            LogPerformance(cmd, start, new FractionI(success, results.Count));
        }

        return records;
    }

    /// <summary>
    /// Picks between one DELETE built from a PrimaryKeyInFilter and DELETE ... IN statements sent
    /// in batches.
    /// </summary>
    public override void Delete(ITransaction? transaction, IRecordSource source, IReadOnlyArray<int> primaryKeys, CancellationToken token = default)
    {
        if (primaryKeys.Count == 0)
            return;

        GetDb(transaction, out IDbConnection conn, out IDbTransaction txn);

        Type recordType = source.RecordType;
        IReadOnlyArray<RecordKey> recordKeys = primaryKeys.SelectToReadOnly(k => RecordKey.Create(recordType, k));
        // Keys are marked deleted before the SQL runs, with their transaction. Select calls on this
        // instance skip these records once that transaction has committed.
        using (TimedLocker.Lock(SyncLock))
        {
            // GetDb has refused any transaction that is not a Transaction.
            foreach (RecordKey key in recordKeys)
                _deleted[key] = (Transaction) transaction!;
        }
        
        using IDbCommand? typedCmd = txn.CreateCommand();
        var filter = new PrimaryKeyInFilter(primaryKeys);
        var ranges = primaryKeys.ToRanges();
        // For example, 40 keys that ToRanges groups into 3 ranges take the single-statement path,
        // since 40 > 25 and 3 ≤ 20. If they form 30 ranges, they are batched.
        if (primaryKeys.Count > 25 && ranges.Count <= primaryKeys.Count / 2)
        {
            typedCmd.CommandText = $"DELETE FROM {source.Location} WHERE {filter.ToDataExpression(Expr)}";
            var start = DateTime.Now;
            var success = 0;
            try
            {
                typedCmd.ExecuteNonQuery();
                success = 1;
            }
            finally
            {
                LogPerformance(typedCmd, start, new FractionI(success, 1));
            }
        }
        else
        {
            // batchCount is used only for the logged fraction. For example, 2,500 keys give
            // Math.Ceiling(2.5) = 3 batches of 1,000, 1,000 and 500.
            int batchSize = 1000;
            int batchCount = (int)Math.Ceiling(primaryKeys.Count / (float) batchSize);
            var start = DateTime.Now;
            var success = 0;
            try
            {
                foreach (IEnumerable<int> keyList in primaryKeys.Batch(batchSize))
                {
                    // The keys are ints, so the joined list holds only digits, minus signs and
                    // commas.
                    var identifier = string.Join(",", keyList);
                    typedCmd.CommandText = $"DELETE FROM {source.Location} WHERE [{source.FieldInfo.PrimaryKeyField.Name}] IN ({identifier})";
                    typedCmd.ExecuteNonQuery();
                    success++;
                }
            }
            finally
            {
                LogPerformance(typedCmd, start, new FractionI(success, batchCount));
            }
        }
    }

    /// <summary>
    /// Opens its own connection with Unspecified access, outside any transaction, and disposes it
    /// when done. A null length gives TEXT, and 50 gives TEXT(50).
    /// </summary>
    public override void AddTextColumn(IRecordSource source, string columnName, int? length, CancellationToken token = default)
    {
        using IDbConnection conn = Connect(DatabaseAccess.Unspecified);
        using IDbCommand? cmd = conn.CreateCommand();
        var fieldType = length != null ? $"TEXT({length})" : "TEXT";
        cmd.CommandText = $"ALTER TABLE {source.Location} ADD COLUMN {columnName} {fieldType}";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// For example, a nullable column with no default gets a bare INTEGER. A non-nullable column
    /// gets NOT NULL DEFAULT(0), and nullable with default 5 gets DEFAULT(5).
    /// </summary>
    public override void AddIntegerColumn(IRecordSource source, string columnName, bool nullable = true, int? defaultValue = null, CancellationToken token = default)
    {
        using IDbConnection conn = Connect(DatabaseAccess.Unspecified);
        using IDbCommand? cmd = conn.CreateCommand();
        var defaultClause = "";
        if (!nullable)
            defaultClause += " NOT NULL";
        if (defaultValue != null || !nullable)
            defaultClause += $" DEFAULT({defaultValue ?? 0})";
        cmd.CommandText = $"ALTER TABLE {source.Location} ADD COLUMN {columnName} INTEGER {defaultClause}";
        cmd.ExecuteNonQuery();
    }

    public override void AddDateTimeColumn(IRecordSource source, string columnName, CancellationToken token = default)
    {
        using IDbConnection conn = Connect(DatabaseAccess.Unspecified);
        using IDbCommand? cmd = conn.CreateCommand();
        // Existing rows get NULL in the new column.
        cmd.CommandText = $"ALTER TABLE {source.Location} ADD COLUMN {columnName} DATETIME DEFAULT NULL";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The connection opened here is not disposed in this method; it travels inside the returned
    /// Transaction. Unspecified access sets autoCommit.
    /// </summary>
    public override ITransaction BeginTransaction(DatabaseAccess access, bool disallowRetries = false, int? userId = null, int? transactionId = null)
    {
        IDbConnection conn = Connect(access);

        IsolationLevel isolationLevel = access == DatabaseAccess.ReadWrite ? WriteIsolationLevel : ReadIsolationLevel;
        var autoCommit = access == DatabaseAccess.Unspecified;

        IDbTransaction txn = conn.BeginTransaction(isolationLevel);

        return new Transaction(this, txn, userId ?? 0, autoCommit, disallowRetries, transactionId);
    }

    public override void CommitTransaction(ITransaction transaction)
    {
        GetDb(transaction, out IDbConnection conn, out IDbTransaction txn);
        // OnCommit runs only after the database commit returned. If Commit throws, it is not
        // called.
        txn.Commit();
        (transaction as Transaction)?.OnCommit();
    }

    /// <summary>
    /// For example, 0.4 s gives "&lt;1s", 3 s gives "1-5s (!)" and 12.3 s gives "12s (!!!)".
    /// </summary>
    private static string GetPerformanceDescription(DateTime start, out TimeSpan elapsed)
    {
        elapsed = DateTime.Now - start;
        if (elapsed.TotalSeconds < 1)
            return "<1s";

        if (elapsed.TotalSeconds < 5)
            return "1-5s (!)";

        return $"{elapsed.TotalSeconds:N0}s (!!!)";
    }

    /// <summary>
    /// Only the elapsed time from GetPerformanceDescription is used. For example, a 7.25 s command
    /// is logged as "7.3 sec" with its SQL text and success fraction.
    /// </summary>
    protected static void LogPerformance(IDbCommand cmd, DateTime start, FractionI success)
    {
        GetPerformanceDescription(start, out TimeSpan elapsed);
        if (elapsed.TotalSeconds > 5)
            Log.Info($"Slow database operation ({elapsed.TotalSeconds:N1} sec): {cmd.CommandText} ({success})", LogAspect.IO_Database);
    }

    /// <summary>
    /// A blank name leaves the provider's default parameter name, and an empty value leaves Value
    /// unset.
    /// </summary>
    protected virtual IDbDataParameter CreateParameter(string name, DataValue value = default)
    {
        IDbDataParameter parameter = CreateParameter();
        if (!string.IsNullOrWhiteSpace(name))
            parameter.ParameterName = name;
        if (!value.IsEmpty)
            SetParameterValue(parameter, value);
        return parameter;
    }

    /// <summary>
    /// A null transaction, or one that is not a Transaction, throws, so the nullable parameter
    /// never reaches the database. A transaction from another database instance is refused too.
    /// </summary>
    protected void GetDb(ITransaction? transaction, out IDbConnection conn, out IDbTransaction txn)
    {
        IDbTransaction? txn1 = (transaction as Transaction)?.DbTransaction;
        IDbConnection? conn1 = (transaction as Transaction)?.DbConnection;
        if (txn1 == null || conn1 == null)
            throw new InvalidOperationException("Invalid transaction.");

        conn = conn1;
        txn = txn1;

        if (transaction.Source != this)
            throw new InvalidOperationException("Mismatched transaction source");
    }

    protected bool IsDeleted(IRecord record)
    {
        // only locking over the check of our simple dictionary, no disk calls here
        using (TimedLocker.Lock(SyncLock))
        {
            // Records with an empty key are never reported as deleted, nor are records whose
            // delete has not committed.
            RecordKey key = record.RecordKey;
            if (!key.IsEmpty)
                return _deleted.TryGetValue(key, out Transaction? txn) && txn.IsAnyCommitted;
        }

        return false;
    }

    /// <summary>
    /// Select keeps the returned disposable for the reader's whole lifetime.
    /// </summary>
    protected abstract IDisposable WatchForCancellation(IDbCommand cmd, CancellationToken token);
    protected abstract IDbDataParameter CreateParameter();

    /// <summary>
    /// Empty values and any type whose getter fails become DBNull. Numbers are always sent as
    /// double, so 42 goes out as 42.0. Objects and arrays are serialized through
    /// DataContext.DataSerializer.
    /// </summary>
    protected virtual void SetParameterValue(IDbDataParameter parameter, DataValue value)
    {
        if (value.IsEmpty)
        {
            parameter.Value = DBNull.Value;
            return;
        }

        if (value.Type == DataValueType.String && value.TryGetString(out string? str))
            parameter.Value = str;

        else if (value.Type == DataValueType.Boolean && value.TryGetBoolean(out bool b))
            parameter.Value = b;

        else if (value.Type == DataValueType.Number && value.TryGetDouble(out double n))
            parameter.Value = n;

        else if (value.Type == DataValueType.Object && value.TryGetObject(out IDataObject? o))
            parameter.Value = DataContext.DataSerializer.Serialize(value);

        else if (value.Type == DataValueType.Array && value.TryGetArray(out DataValue[]? a))
            parameter.Value = DataContext.DataSerializer.Serialize(value);

        else
            parameter.Value = DBNull.Value;
    }
    
    /// <summary>
    /// Clauses come in the order WHERE, GROUP BY, ORDER BY, LIMIT, OFFSET. Unused clauses leave
    /// only spaces; for example, fields Id,Name on T with MaxCount 10 and Skip 20 give SELECT
    /// Id,Name FROM T followed by LIMIT 10 OFFSET 20. Callers must handle an all-excluding filter
    /// first, since the guard rejects it.
    /// </summary>
    protected virtual string CreateSelectSql(IReadOnlyArray<string> fields, string tableName, IRecordRange? range, string? groupByField = null)
    {
        Guard.IsFalse(range?.Filter?.ExcludesAllRecords == true, "excludesAll");
        var fieldList = string.Join(",", fields);
        var whereClause = range is { HasFilter: true } ? "WHERE " + range.Filter.ToDataExpression(Expr) : string.Empty;
        var groupField = groupByField != null ? "GROUP BY " + groupByField : string.Empty;
        var orderClause = range is { HasOrder: true } ? "ORDER BY " + range.Order.ToDataExpression(Expr) : string.Empty;
        var limitClause = range is { HasMaxCount: true } ? $"LIMIT {range.MaxCount}" : string.Empty;
        var offsetClause = range is {Skip: > 0} ? $"OFFSET {range.Skip}" : string.Empty;

        return $"SELECT {fieldList} FROM {tableName} {whereClause} {groupField} {orderClause} {limitClause} {offsetClause}";
    }
    
    /// <summary>
    /// Builds the same WHERE, LIMIT and OFFSET as CreateSelectSql around count(*), with no GROUP BY
    /// or ORDER BY.
    /// </summary>
    protected virtual string CreateCountSql(string tableName, IRecordRange? range)
    {
        var whereClause = range is { HasFilter: true } ? "WHERE " + range.Filter.ToDataExpression(Expr) : string.Empty;
        var limitClause = range is { HasMaxCount: true } ? $"LIMIT {range.MaxCount}" : string.Empty;
        var offsetClause = range is {Skip: > 0} ? $"OFFSET {range.Skip}" : string.Empty;

        return $"SELECT count(*) FROM {tableName} {whereClause} {limitClause} {offsetClause}";
    }
}
