using System.Data;
using OblaRo.Services;

namespace OblaRo.Data;

/// <summary>
/// Holds a database transaction together with the connection that owns it. Disposing it disposes
/// both.
/// </summary>
public sealed class Transaction : Disposable, ITransaction
{
    private readonly IDbTransaction _transaction;
    private readonly IDbConnection _connection;
    private static int _nextId;
    private DateTime _startTime;

    /// <summary>
    /// Gets a new unique id.
    /// </summary>
    /// <returns>
    /// The new unique id.
    /// </returns>
    public static int NextId
    {
        // The increment is not atomic, so concurrent callers can receive the same id.
        get { return ++_nextId; }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Transaction"/> class.
    /// </summary>
    public Transaction(ITransactionSource source, IDbTransaction transaction, int userId, bool isWriteable,
               bool disallowRetries = false, int? id = null)
    {
        _transaction = transaction;
        // The connection is captured now because IDbTransaction.Connection becomes null once the
        // transaction has been committed or disposed.
        _connection = transaction.Connection;
        IsWriteable = isWriteable; // sqlite cannot change transactions (automatically) mid-stream
        IsRetryAllowed = !disallowRetries;
        // A caller-supplied id takes precedence and does not use up a generated one.
        Id = id ?? NextId;
        UserId = userId;
        // The null checks run after assignment, so a null transaction throws on the line above
        // before it reaches them.
        Guard.IsNotNull(_transaction);
        Guard.IsNotNull(_connection);
        Guard.IsNotNull(source);
        Source = source;
        _startTime = DateTime.Now;
    }

    public override string ToString()
    {
        return $"{{{(IsWriteable ? "TX RW" : "TX R-")} {Id}}}";
    }

    /// <summary>
    /// Gets a value indicating whether this txn can write.
    /// </summary>
    public bool IsWriteable { get; }

    /// <summary>
    /// Gets a value indicating whether this txn has committed anything.
    /// </summary>
    public bool IsAnyCommitted { get; private set; }

    /// <summary>
    /// Gets a value indicating whether this txn can be retried.
    /// </summary>
    public bool IsRetryAllowed { get; }

    /// <summary>
    /// Gets the native transaction.
    /// </summary>
    public IDbTransaction DbTransaction { get { return _transaction; } }

    /// <summary>
    /// Gets the native connection
    /// </summary>
    public IDbConnection DbConnection { get { return _connection; } }

    /// <summary>
    /// Gets the database out of which this transaction was created.
    /// </summary>
    public ITransactionSource Source { get; }

    /// <summary>
    /// Gets the unique identifer for this transaction.
    /// </summary>
    public int Id { get; }

    /// <summary>
    /// Gets the user associated with this transaction.
    /// </summary>
    public int UserId { get; }

    /// <summary>
    /// Must only be called on writeable transactions. It records that at least one commit has
    /// happened.
    /// </summary>
    public void OnCommit()
    {
        Guard.IsTrue(IsWriteable);
        IsAnyCommitted = true;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing)
        {
            _connection?.GetHashCode();
            // The transaction is disposed before its connection.
            _transaction?.Dispose();
            _connection?.Dispose();
        }
    }
}
