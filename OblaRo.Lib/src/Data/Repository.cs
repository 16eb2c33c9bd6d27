/*
 * Gives one case's database a read path and a write path, each with its own transaction queue, and
 * tells other parts of the app about changes that other users make. Callers get a transaction
 * context from OpenRead or OpenReadWrite. StartTransactionQueue must run first: it starts both
 * queues, sets the polling interval, records the newest change key in _lastChangeId and then
 * enables _updateTimer. Each timer tick runs PollForChanges, which reads change rows newer than
 * _lastChangeId, reloads the affected records through Propagate and sends a summary message built
 * by GetMessage. StopTransactionQueue undoes these steps in reverse and disposes the timer.
 */
using Humanizer;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
// ReSharper disable DelegateSubtraction

namespace OblaRo.Data;

/// <summary>
/// Provides thread-safe access to the database for a case.
/// </summary>
/// <remarks>
/// Reads and writes are ordered independently on separate threads,
/// so concurrent read operations are not blocked by write operations.
/// </remarks>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IRepository))]
public class Repository : CaseScopedService, IRepository
{
    /// <summary>
    /// The three operations run on different dispatchers: commands on the current thread, queries
    /// on the default dispatcher and change reconciliation on the long-running dispatcher. The
    /// timer is created disabled and has no interval yet; both are set in StartTransactionQueue.
    /// AutoReset keeps it ticking, and PollForChanges switches it off while a poll runs.
    /// </summary>
    public Repository(
        ICaseDatabase database, User user, ICaseContextSource caseContext, IRecordSources sources,
        IWorkList workList, IChangeMessenger messenger, IDataContext dataContext, Lazy<IOblaRoContext> oblaRoContext
        )
        : base(caseContext, oblaRoContext)
    {
        Sources = sources;
        Database = database;
        DataContext = dataContext;
        User = user;
        DataMessenger = messenger;
        CommandOp = new CaseScopedOperation("Database command", TaskDispatcher.CurrentThread, workList);
        QueryOp = new WorkOperation("Database query", TaskDispatcher.Default, workList);
        ChangesOp = new CaseScopedOperation("Reconcile changes", TaskDispatcher.LongRunning, workList);
        _updateTimer = new System.Timers.Timer();
        _updateTimer.Elapsed += HandleUpdateIntervalElapsed;
        _updateTimer.AutoReset = true;
    }

    /// <summary>
    /// Used by Work_Errored for a linear back-off: retry n waits BusyRetryWait × (n + 1) ms, so the
    /// first retry waits 100 ms and the thirtieth waits 3000 ms; after 30 retries no further retry
    /// is requested.
    /// </summary>
    public const int BusyRetryCount = 30;
    public const int BusyRetryWait = 100;

    private readonly System.Timers.Timer _updateTimer;
    /// <summary>
    /// Highest change key already handled. Polling asks only for changes with a greater key, and it
    /// only advances after a poll completes.
    /// </summary>
    private int _lastChangeId = -1;

    public async Task StartTransactionQueue()
    {
        // Start both the read and write queues at the same time
        await Task.WhenAll(ReadTransactions.Start(), WriteTransactions.Start());

        // Start listening for setting changes
        OblaRoContext.AppSettings.Database.PropertyChanged += DatabaseSettings_PropertyChanged;
        // The interval is set before the timer is enabled, so the first tick uses the configured
        // setting.
        RefreshChangePollingInterval();

        // Get the latest change key
        using var repo = await OpenRead();

        // Sorting by primary key in descending order with MaxCount 1 fetches only the newest
        // change row.
        var options = new RecordRange
        {
            Order = RecordOrder.ByPrimaryKey(Sources.Changes, descending: true),
            MaxCount = 1
        };

        var changes = await repo.SelectPrimaryKeys<RecordSourceChange>(options);
        // With at most one key returned, LastOrDefault gives that key, or 0 if the change table is
        // empty, in which case the first poll picks up every change.
        _lastChangeId = changes.LastOrDefault();

        // Listen for errors and start polling for changes
        ReadTransactions.WorkErrored += Work_Errored;
        WriteTransactions.WorkErrored += Work_Errored;

        // Polling starts here; the first tick comes one Interval later.
        _updateTimer.Enabled = true;
    }


    /// <summary>
    /// Disposing the repository stops its transaction queues.
    /// </summary>
    public Task Dispose() => StopTransactionQueue();

    /// <summary>
    /// Handlers and the timer are shut down before the queues stop, so no new poll is started while
    /// queued work drains. A poll already running hits the disposed timer and returns or exits
    /// through its ObjectDisposedException handlers.
    /// </summary>
    public async Task StopTransactionQueue()
    {
        // Stop listening for errors and stop polling for changes
        ReadTransactions.WorkErrored -= Work_Errored;
        WriteTransactions.WorkErrored -= Work_Errored;

        // Stop listening for setting changes
        OblaRoContext.AppSettings.Database.PropertyChanged -= DatabaseSettings_PropertyChanged;

        _updateTimer.Enabled = false;
        _updateTimer.Dispose();

        // Stop both the read and write queues at the same time
        await Task.WhenAll(ReadTransactions.Stop(), WriteTransactions.Stop());

        // Unregister message recipients between cases
        DataMessenger.UnregisterAll();
    }

    /// <inheritdoc />
    public IRecordSource<TRecord> GetSource<TRecord>()
        where TRecord : class, IRecord
        => Sources.GetSource<TRecord>();

    /// <inheritdoc />
    public IRecordSource GetSource(Type type) => Sources.GetSource(type);

    /// <inheritdoc />
    public IRecordSource GetSource(MediaType mediaType) => Sources.GetSource(mediaType);

    /// <inheritdoc />
    public IRecordSource GetSource(RecordSourceLocation location) => Sources.GetSource(location);

    /// <inheritdoc />
    public IRecordSource GetSource(IRecord record) => Sources.GetSource(record);

    /// <inheritdoc />
    public IChildSource GetChildSource(IRecordSource source) => Sources.GetChildSource(source);

    /// <inheritdoc />
    public IChildSource GetChildSource(IParentRecord parent) => Sources.GetChildSource(parent);

    /// <inheritdoc />
    public IChildSource GetChildSource(IParentRecord parent, out IRecordFilter? childFilter)
        => Sources.GetChildSource(parent, out childFilter);

    /// <inheritdoc />
    public IRecordSource? GetParentSource(IChildRecord child) => Sources.GetParentSource(child);

    /// <inheritdoc />
    public RecordSource<TRecord> CreateRecordSource<TRecord>(string locationName)
        where TRecord : class, IRecord
        => new(locationName, DataContext);

    /// <inheritdoc />
    public TRecord CreateRecord<TRecord>() where TRecord : class, IRecord => DataContext.CreateRecord<TRecord>();

    /// <inheritdoc />
    public IMediaRecord CreateRecord(MediaType mediaType) => DataContext.CreateRecord(mediaType);

    /// <inheritdoc />
    public Task<IRepositoryReadContext> OpenRead(CancellationToken token = default)
    {
        // Uses the normal retry behaviour; only PollForChanges asks for retries to be disallowed.
        return OpenRead(disallowRetries: false, token);
    }

    /// <inheritdoc />
    public async Task<IRepositoryReadContext> OpenRead(bool disallowRetries, CancellationToken token = default)
    {
        // If beginning the transaction fails or is cancelled, the context is disposed before the
        // exception is rethrown, so callers receive either an open context or an exception.
        var repo = new RepositoryReadOnlyContext(QueryOp, ReadTransactions, this);
        try
        {
            await repo.BeginTransaction(disallowRetries, token);
            return repo;
        }
        catch
        {
            repo.Dispose();
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<IRepositoryReadWriteContext> OpenReadWrite(CancellationToken token = default)
    {
        // Read-write contexts run on CommandOp and the write queue, so writes are ordered
        // separately from reads.
        var repo = new RepositoryReadWriteContext(CommandOp, WriteTransactions, this);
        try
        {
            await repo.BeginTransaction(disallowRetries: false, token);
            return repo;
        }
        catch
        {
            repo.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reloads the records named by a batch of change rows, queues insert, update and delete events
    /// for each record source, and returns the reloaded records. Inserts and updates are read back
    /// from the database. Deleted rows no longer exist, so their keys are rebuilt from the id
    /// ranges and grouped by parent.
    /// </summary>
    protected async Task<IReadOnlyArray<IRecord>> Propagate(
        IReadOnlyArray<RecordSourceChange> changes,
        IRepositoryReadContext repo,
        IExecutionStatus status
        )
    {
        var result = new List<IRecord>();

        // Group changes by record source
        var inserted = changes.Where(v => v.Operation == RecordSourceOperation.Insert).ToReadOnly();
        var updated = changes.Where(v => v.Operation == RecordSourceOperation.Update).ToReadOnly();
        var deleted = changes.Where(v => v.Operation == RecordSourceOperation.Delete).ToReadOnly();

        var changesBySource = inserted.Concat(updated)
            .GroupBy(c => Sources.GetSource(c.Source))
            .ToDictionary();

        var deletedBySource = deleted
            .GroupBy(c => Sources.GetSource(c.Source))
            .ToDictionary();

        // Each source group gets an equal share of progress; for example, two insert/update
        // sources and two delete sources each add 0.25.
        var progressEach = 1f / (changesBySource.Keys.Count + deletedBySource.Keys.Count);
        var notifier = new RecordChangeNotifier(DataMessenger, AppMessenger);

        foreach (var (source, sourceChanges) in changesBySource)
        {
            status.ThrowIfCancellationRequested();

            // Insert and update ranges are kept apart so that the reloaded records can be sorted
            // back into the two kinds of event.
            var insertIdRanges = sourceChanges
                .Where(c => c.Operation == RecordSourceOperation.Insert)
                .Select(c => c.IdRange)
                .ToReadOnly();

            var updateIdRanges = sourceChanges
                .Where(c => c.Operation == RecordSourceOperation.Update)
                .Select(c => c.IdRange)
                .ToReadOnly();

            // Query records with changed ids and add them to our running tally
            // Avoid constructing a very long 'WHERE' clause
            var singleIds = sourceChanges
                .Where(c => c.IdRange.Length == 1)
                .Select(c => c.IdRange.Begin)
                .ToReadOnly() ?? ReadOnlyArray<int>.Empty;

            // Single ids go into IN filters and longer ranges into OR-combined range filters, each
            // in batches of 1000. For example, 2500 single ids take three queries of 1000, 1000
            // and 500 ids.
            var multiIdRanges = sourceChanges
                .Where(c => c.IdRange.Length > 1)
                .Select(c => c.IdRange)
                .ToReadOnly();

            var changedRecords = new List<IRecord>();
            foreach (var ids in singleIds.Batch(1000))
            {
                var options = new RecordRange(new PrimaryKeyInFilter(ids));
                changedRecords.AddRange(await repo.Select(source, options));
            }

            foreach (var ranges in multiIdRanges.Batch(1000))
            {
                var filter = new RecordFilterList(RecordFilterCombineMethod.Or);
                foreach (var idRange in ranges) filter.Add(new PrimaryKeyRangeFilter(idRange.Begin, idRange.End));

                changedRecords.AddRange(await repo.Select(source, new RecordRange(filter)));
            }

            // Create change events
            var inserts = changedRecords.Where(r => insertIdRanges.Any(i => i.Contains(r.PrimaryKey))).ToReadOnly();
            notifier.AddInserts(source, inserts);

            // A record is classified by whether its key falls in an insert range or an update
            // range, so a key found in both appears in both lists. Rows deleted since the change
            // was logged are not returned by the select and get no event.
            var updates = changedRecords.Where(r => updateIdRanges.Any(i => i.Contains(r.PrimaryKey))).ToReadOnly();
            notifier.AddUpdates(source, updates);
            result.AddRange(changedRecords);
            // Progress advances once per source, after that source's records are loaded and its
            // events queued.
            status.PercentComplete += progressEach;
        }

        // Deletes are reported grouped by parent key, so each parent's listeners learn which of
        // its children were removed.
        foreach (var (source, sourceChanges) in deletedBySource)
        {
            status.ThrowIfCancellationRequested();

            // Look up the parent ids of deleted records
            var parentType = (source as IChildSource)?.ParentType;
            // For a source that is not a child source, parentType is null. Whenever no parent
            // source is resolved, idsWithParent stays empty and every delete goes under
            // RecordKey.Empty.
            var parentSource = Sources.GetSource(parentType);

            var idsWithParent = ReadOnlyArray<DatabaseId>.Empty;
            if (parentSource != null)
            {
                // Only positive parent ids are looked up; changes with other ParentId values
                // always end up under RecordKey.Empty.
                var parentIds = sourceChanges.Select(c => c.ParentId).Where(i => i > 0).ToReadOnly();
                idsWithParent = await repo.FindDatabaseIds(parentSource, parentIds);
            }

            // (RecordKey.Empty is a placeholder key for deleted records we could not find the parent ids of)
            var parentKeys = idsWithParent
                .Select(i => i.RecordKey)
                .Prepend(RecordKey.Empty)
                .ToReadOnly();

            var idsByParentKey = new Dictionary<RecordKey, IReadOnlyArray<RecordKey>>();
            foreach (var parentKey in parentKeys)
            {
                // RecordKey.Empty collects the changes whose ParentId matches none of the parents
                // that were found; every other key collects the changes with its own ParentId. For
                // example, if parents 5 and 7 are found and changes carry ParentId 5, 9 and 0, the
                // first goes under key 5 and the other two go under Empty. Each change's id range
                // expands into one RecordKey per id.
                var deletedIds = sourceChanges
                    .Where(c => parentKey.Equals(RecordKey.Empty)
                        ? !idsWithParent.Any(i => i.RecordKey.PrimaryKey == c.ParentId)
                        : c.ParentId == parentKey.PrimaryKey)
                    .SelectMany(c => RecordKey.CreateEach(source.RecordType, c.IdRange))
                    .ToReadOnly();

                idsByParentKey.Add(parentKey, deletedIds);
            }

            notifier.AddDeletes(source, idsByParentKey, idsWithParent);
        }

        // Notify is not awaited, so Propagate returns without waiting for listeners; any fault is
        // logged as a background-operation failure.
        notifier.Notify().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        status.PercentComplete = 1;
        return result.AsReadOnlyArray();
    }

    /// <summary>
    /// Runs on each timer tick. Disabling the timer at the start and re-enabling it in finally
    /// stops further ticks while a poll is in progress. If the timer is already off or disposed,
    /// the repository is stopped and the poll returns.
    /// </summary>
    protected async Task PollForChanges()
    {
        try
        {
            if (!_updateTimer.Enabled)
                return;

            _updateTimer.Enabled = false;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        CaseScopedExecutionToken? changeToken = null;
        try
        {
            // If the case context cannot be held, the poll does nothing; finally still re-enables
            // the timer.
            if (!CaseContext.TryHold(out var caseContext))
                return;

            using (caseContext)
            {
                IReadOnlyArray<RecordSourceChange> changes = ReadOnlyArray<RecordSourceChange>.Empty;
                IReadOnlyArray<User> users = ReadOnlyArray<User>.Empty;
                IReadOnlyArray<IRecord> records = ReadOnlyArray<IRecord>.Empty;

                // Executes immediately while the user works;
                // do not retry since we can try again soon
                using (var repo = await OpenRead(disallowRetries: true))
                {
                    // Fetches change rows newer than _lastChangeId, leaving out the current user's
                    // own changes, in ascending key order so later rows reflect the latest
                    // activity.
                    var options = new RecordRange(new RecordFilterList(RecordFilterCombineMethod.And)
                    {
                        new PrimaryKeyInequalityFilter(_lastChangeId, ComparisonOperator.GreaterThan),
                        new NotChangedByFilter(User.AutoId)
                    });

                    options.Order = RecordOrder.ByPrimaryKey(Sources.Changes, descending: false);

                    changes = await repo.Select<RecordSourceChange>(options);
                    // With no new changes, _lastChangeId stays the same and nothing is sent.
                    if (changes.Count == 0) return;

                    // Loads each distinct user who made a change, for the summary message.
                    var userOptions = new RecordRange(new PrimaryKeyInFilter
                        (changes.Select(c => c.ChangedBy).Distinct().ToArray()));

                    users = await repo.Select<User>(userOptions);

                    // Send a user activity message to the main thread
                    var sourceActivities = new List<RecordSourceActivity>();
                    // Because the rows are in ascending order, each user's last row in the group
                    // is their most recent activity.
                    foreach (var grouping in changes.GroupBy(c => c.ChangedBy))
                        sourceActivities.Add(grouping.Last().Activity);

                    AppMessenger.Send(new UserActivityMessage(sourceActivities.AsReadOnlyArray()));

                    // Propagate changes to the view model
                    changeToken = ChangesOp.CreateToken(caseContext);
                    // Propagate reuses the same open read context and runs under a ChangesOp
                    // token. If it throws, execution skips the update to _lastChangeId, so the
                    // same changes are fetched again on the next tick.
                    records = await changeToken.Run(s => Propagate(changes, repo, s.ToRange(0.75f)));
                }

                // Update _lastChangeId to stop this change being processed again
                _lastChangeId = changes.Max(c => c.AutoId);
                // The summary is built from the change rows, the reloaded records and the users
                // who made the changes.
                AppMessenger.Notify(GetMessage(changes, records, users));
            }
        }
        catch (DatabaseBusyException)
        {
            // Try later. Not worth retrying since _updateTimer
            // will restart shortly, using ChangePollingInterval
        }
        finally
        {
            // The token is disposed whether or not the poll succeeded; it stays null if the poll
            // returned before propagation.
            changeToken?.Dispose();

            try
            {
                // Restarts polling after every exit path, including early returns and busy errors.
                _updateTimer.Enabled = true;
            }
            catch (ObjectDisposedException)
            {
                // Ignore race conditions where the record source is closing
            }
        }
    }

    /// <summary>
    /// For the caption, a media record's label is preferred; otherwise the label of the first
    /// notebook that does not require an attachment is used, or null if neither exists.
    /// </summary>
    protected static string GetMessage
        (
        IReadOnlyArray<RecordSourceChange> changes,
        IReadOnlyArray<IRecord> records,
        IReadOnlyArray<User> users
        )
    {
        var firstRecordCaption = records.OfType<IMediaRecord>().FirstOrDefault()?.GetLabel()
            ?? records.OfType<Notebook>().Where(n => !n.IsAttachmentRequired).FirstOrDefault()?.GetLabel();

        return GetMessage(changes, firstRecordCaption, users);
    }

    protected static string GetMessage
        (
        IReadOnlyArray<RecordSourceChange> changes,
        string? firstRecordCaption,
        IReadOnlyArray<User> users
        )
    {
        // Counts individual ids, not rows: changes spanning ids 10–12 and 20–20 give 4.
        var changeCount = changes.Sum(c => c.EndId - c.BeginId + 1);

        var operations = changes.SelectDistinctToArray(c => c.Operation);
        // Mixed operation types keep this wording, built with Humanizer, for example "made 4
        // changes", with no caption.
        var verb = "made " + "change".ToQuantity(changeCount);

        // When all changes share one operation, the verb names it. For example, three inserts
        // captioned Report give "added 'Report' and 2 other items"; without a caption they give
        // "added 3 items".
        if (operations.Length == 1)
        {
            switch (operations[0])
            {
                case RecordSourceOperation.Insert:
                    verb = "added";
                    break;
                case RecordSourceOperation.Delete:
                    verb = "deleted";
                    firstRecordCaption = null; // the original caption won't make sense in this context
                    break;
                default:
                    verb = "changed";
                    break;
            }

            if (firstRecordCaption == null || firstRecordCaption.IsNullOrEmpty())
            {
                verb += " " + "item".ToQuantity(changeCount);
            }
            else
            {
                verb += $" '{firstRecordCaption}'";
                if (changeCount == 2) verb += " and 1 other item";
                else if (changeCount > 2) verb += $" and {changeCount - 1} other items";
            }
        }


        // With several users the sentence starts "Other people"; with one it uses that user's
        // name, and with none it uses "Someone".
        return users.Count > 1
            ? $"Other people {verb}."
            : $"{users.FirstOrDefault()?.Name ?? "Someone"} {verb}.";
    }

    /// <summary>
    /// Only database errors marked retryable are retried. A busy message is sent on every retry, so
    /// the UI can show that the database is busy.
    /// </summary>
    private void Work_Errored(object? sender, WorkErrorEventArgs e)
    {
        if (e.Error is DatabaseException { CanRetry: true } && e.RetryCount < BusyRetryCount)
        {
            e.RetryDelay = TimeSpan.FromMilliseconds(BusyRetryWait * (e.RetryCount + 1));
            e.Retry = true;

            AppMessenger.Send(new CaseDatabaseBusyMessage());
        }
    }

    private void DatabaseSettings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        RefreshChangePollingInterval();
    }

    /// <summary>
    /// TimeSpan milliseconds are a double, and System.Timers.Timer rejects an Interval above
    /// Int32.MaxValue, so longer settings are clamped.
    /// </summary>
    private void RefreshChangePollingInterval()
    {
        _updateTimer.Interval = Math.Min(
            int.MaxValue,
            OblaRoContext.AppSettings.Database.ChangePollingInterval.TotalMilliseconds
        );
    }

    /// <summary>
    /// Fire-and-forget: the task is not awaited in this handler, and any fault is logged rather
    /// than thrown on the timer thread.
    /// </summary>
    private void HandleUpdateIntervalElapsed(object? sender, ElapsedEventArgs e)
    {
        PollForChanges().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    /// <summary>
    /// CommandOp carries write contexts, QueryOp carries read contexts and ChangesOp carries change
    /// propagation during polling.
    /// </summary>
    protected CaseScopedOperation CommandOp { get; }
    protected CaseScopedOperation ChangesOp { get; }
    protected WorkOperation QueryOp { get; }

    protected IRecordSources Sources { get; }
    protected IDataContext DataContext { get; }

    protected ICaseDatabase Database { get; }

    /// <inheritdoc />
    public IMessenger AppMessenger => OblaRoContext.AppMessenger;

    /// <inheritdoc />
    public IChangeMessenger DataMessenger { get; }

    /// <inheritdoc />
    public User User { get; }

    /// <inheritdoc />
    public bool HasPendingWriteTransactions => PendingWriteTransactionCount > 0;

    /// <inheritdoc />
    public int PendingWriteTransactionCount => WriteTransactions.Count;

    /// <summary>
    /// Separate queues let reads run without waiting behind queued writes; only the write queue's
    /// count is reported as pending work.
    /// </summary>
    private TransactionQueue ReadTransactions { get; } = new(true, true);
    private TransactionQueue WriteTransactions { get; } = new(false, false);

    /// <summary>
    /// Base for the transaction context classes, giving them the owning repository's messengers,
    /// data context, case context, database, sources and user.
    /// </summary>
    internal class RepositoryContextInternal : Disposable
    {
        public RepositoryContextInternal(Repository owner) => Owner = owner;
        private Repository Owner { get; }

        protected IChangeMessenger DataMessenger => Owner.DataMessenger;
        protected IMessenger AppMessenger => Owner.AppMessenger;

        protected IDataContext DataContext => Owner.DataContext;
        protected ICaseContextSource CaseContext => Owner.CaseContext;
        protected ICaseDatabase Database => Owner.Database;
        protected IRecordSources Sources => Owner.Sources;
        protected User User => Owner.User;
    }
}
