/*
 * Read-only database over an MDB file that reads rows through an IMdbReader from the injected
 * factory instead of a database connection. Count and Select open a reader on the source's table
 * name and field list, build records with the source, and dispose the reader when done.
 * Transactions are placeholders. Writes, column changes, grouped and async selects, commits and
 * connection creation all throw.
 */
using System.Data;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Settings;

namespace OblaRo.Data;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IMdbDatabase))]
public class MdbDatabase : FileDatabase, IMdbDatabase
{
  #region Classes

  /// <summary>
  /// Placeholder transaction that is never writable, never committed and allows no retries, and
  /// whose Dispose does nothing; it carries only an id, a user id and its source.
  /// </summary>
  private class DummyTransaction : ITransaction
  {
    /// <summary>
    /// Shared across all instances; NextId pre-increments, so the first transaction gets id 1.
    /// </summary>
    private static int _nextId;
    public static int NextId => ++_nextId;

    public DummyTransaction(ITransactionSource s, int userId)
    {
      this.UserId = userId;
      this.Id = DummyTransaction.NextId;
      this.Source = s;
    }

    public void Dispose()
    {
    }

    public bool IsRetryAllowed => false;

    public bool IsWriteable => false;

    public bool IsAnyCommitted => false;

    public int Id { get; }

    public int UserId { get; }

    public ITransactionSource Source { get; }
  }

  #endregion Classes

  #region Methods

  public override bool HasColumn(IRecordSource source, string columnName, CancellationToken token) => throw new NotSupportedException();

  public override void AddTextColumn(IRecordSource source, string columnName, int? length, CancellationToken token) => throw new InvalidOperationException();

  public override void AddIntegerColumn(IRecordSource source, string columnName, bool nullable, int? defaultValue, CancellationToken token) => throw new InvalidOperationException();

  public override void AddDateTimeColumn(IRecordSource source, string columnName, CancellationToken token) => throw new InvalidOperationException();

  public override Dictionary<int, TValue> SelectFieldByPrimaryKey<TValue>(ITransaction txn, IRecordSource source, string fieldName, IRecordRange? range, CancellationToken token) => throw new InvalidOperationException();

  public override IReadOnlyArray<IRecord> Update(ITransaction txn, IRecordSource source, IReadOnlyArray<IRecord> records, CancellationToken token) => throw new InvalidOperationException();

  public override IReadOnlyArray<IRecord> Insert(ITransaction txn, IRecordSource source, IReadOnlyArray<IRecord> records, CancellationToken token) => throw new InvalidOperationException();

  public override void Delete(ITransaction txn, IRecordSource source, IReadOnlyArray<int> primaryKeys, CancellationToken token) => throw new InvalidOperationException();

  /// <summary>
  /// Counts by reading every row; with a filter, only the rows whose record it matches are counted.
  /// </summary>
  public override int Count(ITransaction txn, IRecordSource source, IRecordFilter? filter, CancellationToken token)
  {
    // A record is created for a row only when a filter is given, since the null check
    // short-circuits before CreateRecord.
    using var rdr = this.OpenReader(source);
    var count = 0;
    while (rdr.Read())
      if (filter == null || filter.IsMatch(source.CreateRecord(rdr)))
        count++;
    return count;
  }

  public override IReadOnlyArray<IRecord> Select(ITransaction txn, IRecordSource source, IRecordRange range, IExecutionStatus status)
  {
    var mediaList = new List<IRecord>();
    // offset starts at 0 because the list is new, and it counts the records added so far.
    int offset = mediaList.Count;
    // A missing range or MaxCount means no limit, and a MaxCount of 0 or less also means no limit
    // because of the stop > 0 check; e.g. MaxCount 3 stops right after the third record is added.
    int stop = range?.MaxCount ?? Int32.MaxValue;
    using (var rdr = this.OpenReader(source))
    {
      while (rdr.Read())
      {
        IRecord record = source.CreateRecord(rdr);
        mediaList.Add(record);
        offset++;
        if (stop > 0 && offset >= stop)
          break;
      }
    }
    return mediaList.AsReadOnlyArray<IRecord>();
  }

  /// <summary>
  /// Ignores the access, retry and transaction id arguments; a missing user id becomes 0, and each
  /// call takes the next shared id.
  /// </summary>
  public override ITransaction BeginTransaction(DatabaseAccess access, bool disallowRetries = false, int? userId = null, int? transactionId = null) => new DummyTransaction(this, userId ?? 0);

  public override void CommitTransaction(ITransaction transaction) => throw new InvalidOperationException();

  /// <summary>
  /// The caller owns the returned reader, and Count and Select dispose it with using; the table
  /// name is the source's Location as text.
  /// </summary>
  private IDataReader OpenReader(IRecordSource source)
  {
    var rdr = _mdbReaderFactory();
    rdr.Open(Path, source.Location.ToString(), source.FieldInfo.AllFieldNames);
    return rdr;
  }

  public override Dictionary<int, int> SelectMaxByParentKey(ITransaction txn, IChildSource source, string fieldNameMax, int[] parentKeys, CancellationToken token) => throw new InvalidOperationException();

  public override Dictionary<int, int> SelectCountByParentKey(ITransaction txn, IChildSource source, int[] parentKeys, CancellationToken token) => throw new InvalidOperationException();

  /// <summary>
  /// Because this throws, the inherited Connect and the parameterless GetJournalMode also throw for
  /// this database.
  /// </summary>
  protected override IDbConnection CreateConnection(DatabaseAccess access) => throw new NotSupportedException();

  public override IAsyncEnumerable<IRecord> SelectAsync(ITransaction txn, IRecordSource source, IRecordRange range, IExecutionStatus status) => throw new NotSupportedException();

  #endregion Methods

  #region Constructors

  /// <summary>
  /// Supplies an MdbExpressionProvider for data expressions and marks the database read-only.
  /// </summary>
  public MdbDatabase(string path, DatabaseSettings settings, Func<IMdbReader> mdbReaderFactory, IDataContext dataContext) : base(path, settings, new MdbExpressionProvider(), dataContext)
  {
    _mdbReaderFactory = mdbReaderFactory;
    this.IsReadOnly = true;
  }

  #endregion Constructors

  private readonly Func<IMdbReader> _mdbReaderFactory;
}
