/*
 * Abstract base for file-backed databases that declares the record operations a concrete layer
 * must supply (counting, selecting, inserting, updating, deleting, adding columns and
 * transactions) and adds a few shared pieces. Connections come from the subclass's
 * CreateConnection and are opened by Connect. GetJournalMode() opens a read-only connection only
 * to ask the virtual overload. The CancellationToken overloads of Select and SelectAsync wrap the
 * token in an ExecutionStatus and call the abstract status-based versions, so subclasses implement
 * only those.
 */
using System.Data;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Data;

/// <summary>
/// Represents a file database where data for record sources are stored in individual records with primary keys,
/// and where primary keys are used to establish relationships between record sources.
/// </summary>
/// <seealso cref="OblaRo.IO.FileBase" />
/// <seealso cref="OblaRo.Data.IFileDatabase" />
/// <seealso cref="OblaRo.Data.ITransactionSource" />
public abstract class FileDatabase : FileBase, IFileDatabase, ITransactionSource
{
  #region Methods

  public abstract int Count(ITransaction txn, IRecordSource source, IRecordFilter? filter = null, CancellationToken token = default);

  public abstract Dictionary<int, TValue> SelectFieldByPrimaryKey<TValue>(ITransaction txn, IRecordSource source, string fieldName, IRecordRange? range = null, CancellationToken token = default);

  public abstract Dictionary<int, int> SelectMaxByParentKey(ITransaction txn, IChildSource source, string fieldNameMax, int[] parentKeys, CancellationToken token);

  public abstract Dictionary<int, int> SelectCountByParentKey(ITransaction txn, IChildSource source, int[] parentKeys, CancellationToken token = default);

  public abstract IReadOnlyArray<IRecord> Select(ITransaction txn, IRecordSource source, IRecordRange range, IExecutionStatus status);

  public abstract IAsyncEnumerable<IRecord> SelectAsync(ITransaction txn, IRecordSource source, IRecordRange range, IExecutionStatus status);

  public abstract IReadOnlyArray<IRecord> Update(ITransaction txn, IRecordSource source, IReadOnlyArray<IRecord> records, CancellationToken token = default);

  public abstract IReadOnlyArray<IRecord> Insert(ITransaction txn, IRecordSource source, IReadOnlyArray<IRecord> records, CancellationToken token = default);

  public abstract void Delete(ITransaction txn, IRecordSource source, IReadOnlyArray<int> primaryKeys, CancellationToken token = default);

  public abstract bool HasColumn(IRecordSource source, string columnName, CancellationToken token = default);

  public abstract void AddTextColumn(IRecordSource source, string columnName, int? length = null, CancellationToken token = default);

  public abstract void AddIntegerColumn(IRecordSource source, string columnName, bool nullable, int? defaultValue, CancellationToken token = default);

  public abstract void AddDateTimeColumn(IRecordSource source, string columnName, CancellationToken token = default);

  /// <summary>
  /// Returns DatabaseJournalMode.Default without touching the connection; layers with journal modes
  /// override this and SetJournalMode, which does nothing here.
  /// </summary>
  public virtual DatabaseJournalMode GetJournalMode(IDbConnection conn) => DatabaseJournalMode.Default;

  /// <summary>
  /// The connection is disposed on return, so each call opens and closes its own read-only
  /// connection.
  /// </summary>
  public DatabaseJournalMode GetJournalMode()
  {
    using var conn = Connect(DatabaseAccess.ReadOnly);
    return GetJournalMode(conn);
  }

  public virtual void SetJournalMode(IDbConnection conn, DatabaseJournalMode mode)
  {
  }

  public abstract ITransaction BeginTransaction(DatabaseAccess access, bool disallowRetries = false, int? userId = null, int? transactionId = null);

  public abstract void CommitTransaction(ITransaction transaction);

  /// <summary>Method for custom database layers to check for and correct problems with database files after ending a transaction.</summary>
  public virtual void Optimize(DatabaseOptimizationOptions options, IExecutionStatus status)
  {
  }

  /// <summary>
  /// No-op by default, like Optimize, until a layer overrides it.
  /// </summary>
  public virtual void Recover(IExecutionStatus status)
  {
  }

  public IReadOnlyArray<IRecord> Select(ITransaction txn, IRecordSource source, IRecordRange range, CancellationToken token = default) => Select(txn, source, range, new ExecutionStatus(token));

  public IAsyncEnumerable<IRecord> SelectAsync(ITransaction txn, IRecordSource source, IRecordRange range, CancellationToken token = default) => SelectAsync(txn, source, range, new ExecutionStatus(token));

  #endregion Methods

  #region Constructors

  /// <summary>
  /// dataContext is dereferenced in the base constructor call to get its FileManager, so it must
  /// not be null.
  /// </summary>
  protected FileDatabase(string path, DatabaseSettings settings, IDataExpressionProvider expressions, IDataContext dataContext) : base(path, dataContext.FileManager)
  {
    this.Expr = expressions;
    this.Settings = settings;
    this.DataContext = dataContext;
  }

  #endregion Constructors

  #region Methods

  /// <summary>
  /// Creates a new and not-yet-opened database connection object.
  /// </summary>
  protected abstract IDbConnection CreateConnection(DatabaseAccess access);

  /// <summary>
  /// Returns an already opened connection; the caller owns it and must dispose it.
  /// </summary>
  protected virtual IDbConnection Connect(DatabaseAccess access)
  {
    var conn = this.CreateConnection(access);
    conn.Open();
    return conn;
  }

  #endregion Methods

  public IDataExpressionProvider Expr { get; }

  protected DatabaseSettings Settings { get; }

  protected IDataContext DataContext { get; }

  /// <summary>
  /// Only subclasses can set this; MdbDatabase sets it to true in its constructor.
  /// </summary>
  public bool IsReadOnly { get; protected set; }

  /// <summary>
  /// Explicit implementation: transactions see the file path as the descriptor, or an empty string
  /// when Path is null.
  /// </summary>
  string ITransactionSource.Descriptor => Path ?? String.Empty;
}
