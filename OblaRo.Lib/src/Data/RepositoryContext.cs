/*
 * Wraps one repository session in a lock file plus a database transaction. BeginTransaction holds
 * the case context, takes a fresh transaction id and queues BeginTransactionInternal on the
 * TransactionQueue under that id. That work takes the lock file, exclusive when writeable and
 * shared otherwise, then opens the database transaction and stores it. Later Run calls queue their
 * work under the stored transaction's id. EndTransaction, which Dispose also calls, clears the
 * transaction, dequeues its id, disposes it and releases the lock.
 */
namespace OblaRo.Data;

using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Utils;
using static OblaRo.Guard;
using static OblaRo.TimedLocker;

internal abstract class RepositoryContext : Repository.RepositoryContextInternal
{
    /// <summary>
    /// Six hex characters cut from a new GUID, used only to tell contexts apart in ToString.
    /// </summary>
    private readonly string _id;
    /// <summary>
    /// Holds the open lock file while the state is Acquired, and is null otherwise.
    /// </summary>
    private IO.LockFile? _repositoryLockFile;
    /// <summary>
    /// Moves None → Acquiring → Acquired → None; changes and checks happen under SyncLock, and
    /// Guard calls test the expected state.
    /// </summary>
    private RepositoryLockState _repositoryLockState;
    /// <summary>
    /// Null outside a transaction: the Transaction getter then throws InvalidOperationException,
    /// and EndTransaction does nothing.
    /// </summary>
    private ITransaction? _transaction;

    protected abstract ExecutionToken CreateToken();

    public RepositoryContext(
        DatabaseAccess access,
        WorkOperationBase operation,
        TransactionQueue transactions,
        Repository owner)
        : base(owner)
    {
        RecordNotifier = new RecordChangeNotifier(owner.DataMessenger, owner.AppMessenger);
        Access = access;
        TransactionQueue = transactions;
        Operation = operation;
        _id = Guid.NewGuid().ToString("N").Substring(3, 6);
    }

    public override string ToString() => $"{{{Access} {_id}/{_transaction?.Id ?? 0}}}";

    public async Task BeginTransaction(bool disallowRetries = false, CancellationToken cancellationToken = default)
    {
        // Without a hold no transaction can start; the hold lasts only while the begin work runs
        // and is released in the finally either way.
        if (!CaseContext.TryHold(out var caseContext))
        {
            throw new CaseNotAvailableException();
        }

        try
        {
            // The id is taken before queuing, so the begin work is enqueued under the same id that
            // the new transaction receives.
            var transactionId = OblaRo.Data.Transaction.NextId;
            await Run(t => BeginTransactionInternal(transactionId, disallowRetries, t), transactionId, cancellationToken);
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    public void EndTransaction()
    {
        // With no open transaction this returns at once, so Dispose after an explicit
        // EndTransaction does nothing more.
        if (_transaction is not ITransaction tx)
        {
            return;
        }

        try
        {
            // The nested finally blocks dispose the transaction even if Dequeue throws and release
            // the lock even if disposal throws; the field is cleared first so the context no
            // longer exposes a transaction being torn down.
            try
            {
                _transaction = null;
                TransactionQueue.Dequeue(tx.Id);
            }
            finally
            {
                tx.Dispose();
            }
        }
        finally
        {
            ReleaseLock();
        }
    }

    protected ITransaction BeginTransactionInternal(int id, bool disallowRetries, IExecutionStatus status)
    {
        ITransaction? tx = null;
        var acquiredLock = false;
        try
        {
            status.ThrowIfCancellationRequested();
            // With disallowRetries, one attempt with zero timeout is made; otherwise the
            // escalating retry strategies are used.
            if (disallowRetries)
            {
                AcquireLock(TimeSpan.Zero, TimeSpan.Zero, status.CancellationToken);
            }
            else
            {
                AcquireDatabaseLockWithRetries(status.CancellationToken);
            }

            // Set only once the lock is held: when acquisition throws, AcquireLock has already
            // reset its own state, so the catch blocks must not call ReleaseLock.
            acquiredLock = true;

            var userId = User.AutoId;
            tx = Database.BeginTransaction(Access, disallowRetries, userId, id);
            Transaction = tx;

            return tx;
        }
        catch (DatabaseBusyException)
        {
            // A busy database, from the lock or from Database.BeginTransaction, disposes any
            // partial transaction, releases a held lock, broadcasts CaseDatabaseBusyMessage and
            // throws a new exception carrying disallowRetries.
            if (acquiredLock)
            {
                tx?.Dispose();
                ReleaseLock();
            }
            AppMessenger.Send(new CaseDatabaseBusyMessage());
            throw new DatabaseBusyException(disallowRetries);
        }
        catch
        {
            if (acquiredLock)
            {
                tx?.Dispose();
                ReleaseLock();
            }
            throw;
        }
    }

    protected void AcquireDatabaseLockWithRetries(CancellationToken token)
    {
        // Entries are tried in turn: 5 s with a 500 ms retry interval, then 6 s with 100 ms, then
        // 7 s with 20 ms, 18 s of timeouts in all. Each failure sends a busy message, and a
        // failure on the entry Last() returns is rethrown.
        var retryStrategies = new Dictionary<TimeSpan, TimeSpan>()
        {
            { TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(500) },
            { TimeSpan.FromSeconds(6), TimeSpan.FromMilliseconds(100) },
            { TimeSpan.FromSeconds(7), TimeSpan.FromMilliseconds(20) }
        };

        var lastStrategy = retryStrategies.Last();
        foreach (var strategy in retryStrategies)
        {
            try
            {
                AcquireLock(strategy.Key, strategy.Value, token);
                break;
            }
            catch (DatabaseBusyException)
            {
                AppMessenger.Send(new CaseDatabaseBusyMessage());
                if (strategy.Key == lastStrategy.Key)
                {
                    throw;
                }
            }
        }
    }

    protected void AcquireLock(TimeSpan timeout, TimeSpan retryInterval, CancellationToken token)
    {
        // A second acquisition without a release fails these checks; marking Acquiring lets the
        // slow file wait run outside SyncLock.
        using (var locker = Lock(SyncLock))
        {
            AreEqual(_repositoryLockState, RepositoryLockState.None);
            IsNull(_repositoryLockFile);
            _repositoryLockState = RepositoryLockState.Acquiring;
        }

        var mode = IsWriteable
            ? IO.LockFileMode.WriteExclusive
            : IO.LockFileMode.ReadShared;

        var lockFile = new IO.LockFile(LockFilePath, mode, DataContext.FileManager);
        var success = false;
        try
        {
            success = lockFile.AcquireLock(timeout, retryInterval, token);
            if (success)
            {
                AreEqual(_repositoryLockState, RepositoryLockState.Acquiring);
                _repositoryLockState = RepositoryLockState.Acquired;
                _repositoryLockFile = lockFile;
            }
        }
        finally
        {
            // Runs after a false result and after an exception alike, disposing the lock file and
            // restoring None so a later attempt passes the checks above.
            using (var locker = Lock(SyncLock))
            {
                if (!success)
                {
                    AreEqual(_repositoryLockState, RepositoryLockState.Acquiring);
                    lockFile.Dispose();
                    _repositoryLockState = RepositoryLockState.None;
                    _repositoryLockFile = null;
                }
            }
        }

        // A timeout becomes DatabaseBusyException(false); exceptions from the lock file itself
        // propagate unchanged.
        if (!success)
        {
            throw new DatabaseBusyException(false);
        }
    }

    protected void ReleaseLock()
    {
        using (var locker = Lock(SyncLock))
        {
            AreEqual(_repositoryLockState, RepositoryLockState.Acquired);
            IsNotNull(_repositoryLockFile);
            var lockFile = _repositoryLockFile;
            _repositoryLockFile = null;
            lockFile?.Dispose();
            _repositoryLockState = RepositoryLockState.None;
        }
    }

    protected Task<TResult> Run<TResult>(
        Func<IExecutionStatus, TResult> work,
        CancellationToken token = default)
    {
        // Uses the open transaction's id, so calling this with no transaction throws
        // InvalidOperationException.
        return Run(work, Transaction.Id, token);
    }

    /// <summary>
    /// The token is checked only before queuing; the execution token is disposed when the method
    /// ends, after the queued work's task completes.
    /// </summary>
    protected async Task<TResult> Run<TResult>(
        Func<IExecutionStatus, TResult> work,
        int transactionId,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        using var tokenInstance = CreateToken();
        var item = tokenInstance.CreateWork(work);
        TransactionQueue.Enqueue(item, transactionId);
        return await item.Task;
    }

    protected async Task Run(
        Action<IExecutionStatus> work,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        using var tokenInstance = CreateToken();
        var item = tokenInstance.CreateWork(work);
        TransactionQueue.Enqueue(item, Transaction.Id);
        await item.Task;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        EndTransaction();
    }

    protected RecordChangeNotifier RecordNotifier { get; }

    /// <summary>
    /// For example, a database at "cases/a.db" is locked through "cases/a.lock".
    /// </summary>
    protected string LockFilePath => Path.ChangeExtension(Database.Path, "lock");

    protected WorkOperationBase Operation { get; }

    protected TransactionQueue TransactionQueue { get; }

    /// <summary>
    /// Only Unspecified access counts as writeable; any other value, ReadOnly included, takes a
    /// shared lock.
    /// </summary>
    public bool IsWriteable => Access == DatabaseAccess.Unspecified;

    public DatabaseAccess Access { get; }

    public ITransaction Transaction
    {
        get => _transaction ?? throw new InvalidOperationException();
        protected set => _transaction = value;
    }
}
