namespace OblaRo.Services;

using IO;
using Data;
using Messaging;
using Threading;

/// <summary>
/// Provides a base implementation of the <see
/// cref="Repository.RepositoryContextInternal"/>.
/// </summary>
internal abstract class RepositoryContext : Repository.RepositoryContextInternal
{
    /// <summary>
    /// Set only while the state is Acquired; cleared back to null whenever the lock is released or
    /// an acquire attempt fails.
    /// </summary>
    private LockFile? _repositoryLockFile;
    /// <summary>
    /// Moves None, then Acquiring, then Acquired, and back to None. The transitions are checked
    /// under SyncLock, so a second acquire while one is held trips the guard.
    /// </summary>
    private RepositoryLockState _repositoryLockState;
    private ITransaction? _transaction;
    private readonly string _id;

    /// <summary>
    /// Creates a <see cref="RepositoryContext"/> object.
    /// </summary>
    /// <param name="access">
    /// A <see cref="DatabaseAccess"/> value describing the type of database
    /// access to perform with this context
    /// </param>
    /// <param name="operation">A <see cref="WorkOperationBase"/> object</param>
    /// <param name="transactions">
    /// A <see cref="TransactionQueue"/> object used to perform work within
    /// a read/write transaction
    /// </param>
    /// <param name="owner">The owning <see cref="Repository"/></param>
    public RepositoryContext
    (
        DatabaseAccess access,
        Threading.WorkOperationBase operation,
        Threading.TransactionQueue transactions,
        Repository owner
    ) :
    base(owner)
    {
        RecordNotifier = new RecordChangeNotifier
        (
            owner.DataMessenger,
            owner.AppMessenger
        );

        Access = access;
        TransactionQueue = transactions;
        Operation = operation;

        // Six hex characters from a fresh GUID, used only in ToString to tell contexts apart in
        // logs.
        _id = Guid.NewGuid()
            .ToString("N")
            .Substring(3, 6);
    }

    //
    // Public
    //

    public override string ToString() => $"{{{Access} {_id}/{_transaction?.Id ?? 0}}}";

    /// <summary>
    /// Gets a flag indicating whether the context can be used to
    /// modify the database
    /// </summary>
    public bool IsWriteable => Access == DatabaseAccess.Unspecified;

    /// <summary>
    /// Gets the <see cref="DatabaseAccess"/> value describing the type of
    /// database access
    /// </summary>
    public DatabaseAccess Access
    {
        get;
    }

    /// <summary>
    /// The transaction context to use when accessing the repository. File
    /// storage for a repository is encapsulated within a transaction. All
    /// file access within the context of a specific transaction is performed
    /// in isolation. File system changes can be <see
    /// cref="ITransaction.Commit">committed</see> or <see
    /// cref="ITransaction.Rollback">rolled back</see>.
    /// </summary>
    public ITransaction Transaction
    {
        // Throws until BeginTransactionInternal has assigned a transaction, and again after
        // EndTransaction has cleared it.
        get => _transaction ?? throw new InvalidOperationException();
        protected set => _transaction = value;
    }

    //
    // Internal
    //

    /// <summary>
    /// Initiates a database transaction for the repository
    /// </summary>
    /// <remarks>
    /// This method must only be called once, and it must be called before
    /// the context is returned to the user for data access
    /// </remarks>
    public async Task BeginTransaction
    (
        bool disallowRetries = false,
        CancellationToken cancellationToken = default
    )
    {
        // Holds the case context for the whole begin so the case cannot go away while the lock is
        // taken. Throws if no case is available.
        using var _ = CaseContext.TryHold(out var caseContext)
            ? caseContext
            : throw new CaseNotAvailableException();

        // The id is drawn before any transaction exists because Run cannot read Transaction.Id
        // yet. The begin work itself is queued under this new id.
        int xid = Data.Transaction.NextId;
        await Run
        (
            t => BeginTransactionInternal(xid, disallowRetries, t),
            xid,
            cancellationToken
        );
    }

    public void EndTransaction()
    {
        // Calling this with no open transaction does nothing, so Dispose can call it again safely.
        if (_transaction is not { } xact)
        {
            return;
        }

        try
        {
            // The nested finally blocks mean the transaction is disposed even if Dequeue throws,
            // and the lock is released even if Dispose throws.
            try
            {
                // The field is cleared first so the Transaction getter fails from this point on,
                // even if a later step throws.
                _transaction = null;
                TransactionQueue.Dequeue(xact.Id);
            }
            finally
            {
                xact.Dispose();
            }
        }
        finally
        {
            // This runs only when a transaction existed, and that is only after the lock was
            // Acquired, so the guard in ReleaseLock holds.
            ReleaseLock();
        }
    }

    /// <summary>
    /// A <see cref="RecordChangeNotifier"/> used to notify listeners of
    /// records that update, insert or delete records
    /// </summary>
    protected RecordChangeNotifier RecordNotifier
    {
        get;
    }

    /// <summary>
    /// Gets the path of the <see cref="LockFile"/> to use for the repository
    /// </summary>
    /// <returns>
    /// The lock-file path, which is the same as the repository's database file
    /// path, but with a `.lock` extension
    /// </returns>
    protected string LockFilePath
    {
        get => Path.ChangeExtension(Database.Path, ".lock");
    }

    /// <summary>
    /// Gets a <see cref="WorkOperationBase"/> object
    /// </summary>
    protected Threading.WorkOperationBase Operation
    {
        get;
    }

    /// <summary>
    /// Gets a <see cref="Threading.TransactionQueue"/> object
    /// </summary>
    protected Threading.TransactionQueue TransactionQueue
    {
        get;
    }

    /// <summary>
    /// Initiates a database transaction for the repository
    /// </summary>
    /// <remarks>
    /// This method must only be called once, and it must be called before
    /// the context is returned to the user for data access
    /// </remarks>
    protected ITransaction BeginTransactionInternal
    (
        int id,
        bool disallowRetries,
        IExecutionStatus status
    )
    {
        ITransaction? context = null;
        var locked = false;

        //
        // Start the transaction and do locks
        //

        try
        {
            // Checked before locking, so a cancelled request never touches the lock file.
            status.ThrowIfCancellationRequested();

            //
            // Acquire locks
            //

            if (disallowRetries)
            {
                // No retries means one attempt with zero timeout. It fails at once with
                // DatabaseBusyException if another holder has the lock.
                AcquireLock(TimeSpan.Zero, TimeSpan.Zero, status.CancellationToken);
            }
            else
            {
                AcquireDatabaseLockWithRetries(status.CancellationToken);
            }

            // Once this is set, the catch below must undo the lock. Before it, AcquireLock has
            // already reset its own state.
            locked = true;

            //
            // Begin transaction
            //

            int userId = User.AutoId;
            // The transaction is opened only after the file lock is held. A busy error here is
            // handled by the catch, which releases that lock.
            context = Database.BeginTransaction(Access, disallowRetries, userId, id);
            Transaction = context;

            return context;
        }
        catch (DatabaseBusyException)
        {
            // If the lock attempt itself failed, nothing is held, and calling ReleaseLock would
            // trip its Acquired guard.
            if (locked)
            {
                context?.Dispose();
                ReleaseLock();
            }

            AppMessenger.Send(new CaseDatabaseBusyMessage());
            // The exception is rethrown as a new one carrying disallowRetries, so callers can tell
            // an immediate failure from one after retries.
            throw new DatabaseBusyException(disallowRetries);
        }
        catch
        {
            // Any other failure after the lock was taken releases it too.
            if (locked)
            {
                context?.Dispose();
                ReleaseLock();
            }

            throw;
        }
    }

    /// <summary>
    /// Attempts to acquire the <see cref="RepositoryLockState.Acquired">
    /// repository lock</see> using a progression of lock timeouts
    /// </summary>
    protected void AcquireDatabaseLockWithRetries(CancellationToken token)
    {
        // Each key is a total timeout and each value is the wait between polls. The schedule is 5
        // s polling every 500 ms, then 6 s every 100 ms, then 7 s every 20 ms. That is up to 18 s
        // in all, with finer polling on later passes.
        Dictionary<TimeSpan, TimeSpan> config = new ()
        {
            [TimeSpan.FromSeconds(5)] = TimeSpan.FromMilliseconds(500),
            [TimeSpan.FromSeconds(6)] = TimeSpan.FromMilliseconds(100),
            [TimeSpan.FromSeconds(7)] = TimeSpan.FromMilliseconds(20),
        };

        // Keys are compared to find the final pass. The keys are distinct, so only the 7 s entry
        // matches.
        var lastAttempt = config.Last();
        foreach (var attempt in config)
        {
            try
            {
                AcquireLock(attempt.Key, attempt.Value, token);
                return;
            }
            catch (DatabaseBusyException)
            {
                // Listeners hear "busy" after every failed pass, not only the last.
                AppMessenger.Send(new CaseDatabaseBusyMessage());

                if (attempt.Key == lastAttempt.Key)
                {
                    // Only the last failure escapes. Earlier failures fall through to the next,
                    // longer pass.
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Attempts to acquire the <see cref="RepositoryLockState.Acquired">
    /// repository lock</see>.
    /// </summary>
    /// <param name="timeout">The amount of time to attempt acquiring the lock</param>
    /// <param name="retryInterval">
    /// The time to wait between each attempt to acquire the lock
    /// </param>
    /// <param name="token">A cancellation token</param>
    /// <exception cref="DatabaseBusyException">
    /// A lock was not acquired before the timeout
    /// </exception>
    protected void AcquireLock
    (
        TimeSpan timeout,
        TimeSpan retryInterval,
        CancellationToken token
    )
    {
        using (TimedLocker.Lock(SyncLock))
        {
            Guard.AreEqual(_repositoryLockState, RepositoryLockState.None);
            Guard.IsNull(_repositoryLockFile);
            // Moved to Acquiring under SyncLock before the file wait, which runs outside the lock
            // so other users of SyncLock are not blocked.
            _repositoryLockState = RepositoryLockState.Acquiring;
        }

        // Writeable contexts take the lock file exclusively. Read-only ones share it with other
        // readers.
        var lockFileMode = IsWriteable ? LockFileMode.Exclusive : LockFileMode.Shared;
        var lockFile = new LockFile(LockFilePath, lockFileMode, DataContext.FileManager);

        var created = false;
        try
        {
            if (lockFile.AcquireLock(timeout, retryInterval, token))
            {
                Guard.AreEqual(_repositoryLockState, RepositoryLockState.Acquiring);

                _repositoryLockState = RepositoryLockState.Acquired;
                _repositoryLockFile = lockFile;

                created = true;
            }
        }
        finally
        {
            using (TimedLocker.Lock(SyncLock))
            {
                // This covers both a timeout and an exception from AcquireLock, such as
                // cancellation. The file is disposed and the state returns to None, so a later
                // attempt passes the guards.
                if (!created)
                {
                    Guard.AreEqual(_repositoryLockState, RepositoryLockState.Acquiring);
                    lockFile.Dispose();
                    _repositoryLockState = RepositoryLockState.None;
                    _repositoryLockFile = null;
                }
            }
        }

        if (!created)
        {
            // Reached only on a plain timeout. An exception from AcquireLock propagates as it is.
            throw new DatabaseBusyException(false);
        }
    }

    /// <summary>
    /// Releases the <see cref="RepositoryLockState.Acquired">repository lock</see>
    /// </summary>
    protected void ReleaseLock()
    {
        using var _ = TimedLocker.Lock(SyncLock, true);

        Guard.AreEqual(_repositoryLockState, RepositoryLockState.Acquired);
        Guard.IsNotNull(_repositoryLockFile);

        // The field is detached before Dispose, so a failed dispose still leaves no stale lock
        // file referenced.
        var lockFile = _repositoryLockFile;
        _repositoryLockFile = null;
        lockFile?.Dispose();

        _repositoryLockState = RepositoryLockState.None;
    }

    /// <summary>
    /// Enqueues transactional file access work for execution on the work thread
    /// and then waits for its completion
    /// </summary>
    protected Task<TResult> Run<TResult>
    (
        Func<IExecutionStatus, TResult> work,
        CancellationToken token = default
    ) => Run(work, Transaction.Id, token);

    /// <summary>
    /// Enqueues transactional file access work for execution on the work
    /// thread with the specified transaction ID and then waits for its
    /// completion
    /// </summary>
    protected async Task<TResult> Run<TResult>
    (
        Func<IExecutionStatus, TResult> work,
        int transactionId,
        CancellationToken token = default
    )
    {
        // Checked before enqueueing. After that, cancellation depends on the work itself observing
        // its status.
        token.ThrowIfCancellationRequested();

        // The execution token is disposed when the await finishes, so it lives for exactly one
        // unit of work.
        using var t = CreateToken();
        var w = t.CreateWork(work);
        TransactionQueue.Enqueue(w, transactionId);

        return await w.Task;
    }

    /// <summary>
    /// Enqueues transactional file access work for execution on the work thread
    /// and then waits for its completion
    /// </summary>
    protected async Task Run
    (
        Action<IExecutionStatus> work,
        CancellationToken token = default
    )
    {
        token.ThrowIfCancellationRequested();

        using var t = CreateToken();
        var w = t.CreateWork(work);
        // Reads Transaction, so this overload throws if no transaction has begun.
        TransactionQueue.Enqueue(w, Transaction.Id);

        await w.Task;
    }

    /// <inheritdoc/>
    protected override void Dispose(bool disposing)
    {
        // EndTransaction runs after base disposal and also runs when disposing is false.
        base.Dispose(disposing);
        EndTransaction();
    }

    //
    // Abstract
    //

    /// <summary>
    /// Creates an <see cref="Threading.ExecutionToken"/>
    /// </summary>
    protected abstract Threading.ExecutionToken CreateToken();
}
