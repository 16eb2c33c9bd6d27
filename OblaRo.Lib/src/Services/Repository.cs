/*
 * Hands out read-only and read-write transaction contexts over a case database, and watches the
 * database's change table for edits made by other users. StartTransactionQueue starts the read and
 * write transaction queues, records the newest change key and then enables a polling timer;
 * StopTransactionQueue undoes these steps in reverse order. Each timer tick runs PollForChanges,
 * which reads newer changes not made by the current user, reloads the affected records through
 * Propagate, sends change notifications and posts a one-line summary built by GetMessage. A retry
 * handler on both queues retries busy-database errors with a growing delay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.Services;

/// <summary>
/// Provides a thread-safe interface for creating record reading/writing scopes from an
/// underlying database.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IRepository))]
public class Repository : CaseScopedService, IRepository
{
    #region Constants

    /// <summary>
    /// Number of retries a transaction can make when the database is busy.
    /// </summary>
    public const int BusyRetryCount = 30;

    /// <summary>
    /// Base milliseconds to wait between transaction retries. This time is multiplied
    /// with each successive transaction wait.
    /// </summary>
    public const int BusyRetryWait = 100;

    #endregion

    #region Fields

    /// <summary>
    /// Drives change polling. AutoReset is on, but PollForChanges turns the timer off while it runs
    /// and back on in its finally block, so ticks never overlap and the next interval starts only
    /// after a poll ends.
    /// </summary>
    private readonly System.Timers.Timer _updateTimer;
    /// <summary>
    /// Primary key of the newest change already handled. Only changes with a greater key are
    /// polled. It is -1 until StartTransactionQueue sets it, and becomes 0 if the change table is
    /// empty.
    /// </summary>
    private int _lastChangeId = -1;

    #endregion

    #region Constructors

    /// <summary>
    /// Queries, commands and change reconciliation run on separate operations with different
    /// dispatchers. The timer is created here with no interval and disabled; StartTransactionQueue
    /// sets the interval and enables it.
    /// </summary>
    public Repository(
        ICaseDatabase database,
        User user,
        ICaseContextSource caseContext,
        IRecordSources sources,
        IWorkList workList,
        IChangeMessenger messenger,
        IDataContext dataContext,
        Lazy<IOblaRoContext> oblaRoContext)
        : base(caseContext, oblaRoContext)
    {
        Sources = sources;
        Database = database;
        DataContext = dataContext;
        User = user;
        DataMessenger = messenger;
        CommandOp = new CaseScopedOperation(
            "Database command",
            TaskDispatcher.CurrentThread,
            workList
        );
        QueryOp = new WorkOperation(
            "Database query",
            TaskDispatcher.Default,
            workList
        );
        ChangesOp = new CaseScopedOperation(
            "Reconcile changes",
            TaskDispatcher.LongRunning,
            workList
        );

        _updateTimer = new System.Timers.Timer();
        _updateTimer.Elapsed += HandleUpdateIntervalElapsed;
        _updateTimer.AutoReset = true;
    }

    #endregion

    #region Methods

    /// <summary>
    /// The order matters. The queues must be running before OpenRead, which begins a transaction on
    /// ReadTransactions. The retry handler is attached only after the initial read, so that read
    /// gets no busy retries. The timer is enabled last, so a poll never runs while _lastChangeId is
    /// still -1.
    /// </summary>
    public async Task StartTransactionQueue()
    {
        await Task.WhenAll(
            ReadTransactions.Start(),
            WriteTransactions.Start());

        OblaRoContext.AppSettings.DatabaseSettings.PropertyChanged += DatabaseSettings_PropertyChanged;
        RefreshChangePollingInterval();

        using var repo = await OpenRead();
        // Sorting by primary key descending with MaxCount 1 returns at most the single highest
        // change key. LastOrDefault yields 0 when nothing comes back.
        var range = new RecordRange
        {
            Order = RecordOrder.ByPrimaryKey(Sources.Changes, false),
            MaxCount = 1,
        };
        var ids = await repo.SelectPrimaryKeys<RecordSourceChange>(range);
        _lastChangeId = ids.LastOrDefault();

        ReadTransactions.WorkErrored += Work_Errored;
        WriteTransactions.WorkErrored += Work_Errored;

        _updateTimer.Enabled = true;
    }

    /// <summary>
    /// Handlers are detached and the timer is disposed before the queues drain, so no new poll or
    /// retry is scheduled during shutdown. A poll already in progress hits ObjectDisposedException
    /// when it tries to re-enable the timer, and swallows it. The disposed timer means this
    /// instance cannot be started again.
    /// </summary>
    public async Task StopTransactionQueue()
    {
        ReadTransactions.WorkErrored -= Work_Errored;
        WriteTransactions.WorkErrored -= Work_Errored;
        OblaRoContext.AppSettings.DatabaseSettings.PropertyChanged -= DatabaseSettings_PropertyChanged;

        _updateTimer.Enabled = false;
        _updateTimer.Dispose();

        await Task.WhenAll(
            ReadTransactions.Stop(),
            WriteTransactions.Stop());

        DataMessenger.UnregisterAll();
    }

    /// <summary>
    /// These lookups all forward to Sources through its IRecordSourceProvider interface.
    /// </summary>
    public IRecordSource<TRecord> GetSource<TRecord>()
        where TRecord : class, IRecord =>
        ((IRecordSourceProvider)Sources).GetSource<TRecord>();

    public IRecordSource GetSource(Type type) =>
        ((IRecordSourceProvider)Sources).GetSource(type);

    public IRecordSource GetSource(MediaType mediaType) =>
        ((IRecordSourceProvider)Sources).GetSource(mediaType);

    public IRecordSource GetSource(RecordSourceLocation location) =>
        ((IRecordSourceProvider)Sources).GetSource(location);

    public IRecordSource GetSource(IRecord record) =>
        ((IRecordSourceProvider)Sources).GetSource(record);

    public IChildSource GetChildSource(IRecordSource source) =>
        ((IRecordSourceProvider)Sources).GetChildSource(source);

    public IChildSource GetChildSource(IParentRecord parent) =>
        ((IRecordSourceProvider)Sources).GetChildSource(parent);

    public IChildSource GetChildSource(IParentRecord parent, out IRecordFilter childFilter) =>
        ((IRecordSourceProvider)Sources).GetChildSource(parent, out childFilter);

    public IRecordSource? GetParentSource(IChildRecord child) =>
        Sources.GetParentSource(child);

    /// <summary>
    /// The new source is bound to this repository's DataContext under the given location name.
    /// </summary>
    public RecordSource<TRecord> CreateRecordSource<TRecord>(string locationName)
        where TRecord : class, IRecord =>
        new(locationName, DataContext);

    [return: NotNull]
    public TRecord CreateRecord<TRecord>()
        where TRecord : class, IRecord =>
        DataContext.CreateRecord<TRecord>();

    [return: NotNull]
    public IMediaRecord CreateRecord(MediaType mediaType) =>
        DataContext.CreateRecord(mediaType);

    public Task<IRepositoryReadContext> OpenRead(CancellationToken token = default) =>
        OpenRead(disallowRetries: false, token);

    /// <summary>
    /// If BeginTransaction throws or is cancelled, the context is disposed before rethrowing, so
    /// callers never get a half-opened context to clean up. PollForChanges passes disallowRetries
    /// as true.
    /// </summary>
    public async Task<IRepositoryReadContext> OpenRead(bool disallowRetries, CancellationToken token = default)
    {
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

    /// <summary>
    /// Uses the same open-or-dispose pattern as OpenRead, but on CommandOp and the write queue. It
    /// always allows retries.
    /// </summary>
    public async Task<IRepositoryReadWriteContext> OpenReadWrite(CancellationToken token = default)
    {
        var repo = new RepositoryReadWriteContext(CommandOp, WriteTransactions, this);
        try
        {
            await repo.BeginTransaction(token: token);
            return repo;
        }
        catch
        {
            repo.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reloads the records named by the changes, source by source, and feeds them to a
    /// RecordChangeNotifier. Only inserted and updated records are returned, because deleted rows
    /// cannot be reloaded.
    /// </summary>
    protected async Task<IReadOnlyArray<IRecord>> Propagate(
        IReadOnlyArray<RecordSourceChange> changes,
        IRepositoryReadContext repo,
        IExecutionStatus status)
    {
        var records = new List<IRecord>();

        // Inserts are placed before updates in the sequence that is grouped.
        var insertsAndUpdates = changes.Where(v => v.Operation == RecordSourceOperation.Insert).ToReadOnly()
            .Concat(changes.Where(v => v.Operation == RecordSourceOperation.Update).ToReadOnly());
        var deletes = changes.Where(v => v.Operation == RecordSourceOperation.Delete).ToReadOnly();
        var changesBySource = insertsAndUpdates.GroupBy(
                c => ((IRecordSourceProvider)Sources).GetSource(c.Source)).ToDictionary();
        var deletedBySource = deletes.GroupBy(
                c => ((IRecordSourceProvider)Sources).GetSource(c.Source)).ToDictionary();

        // Progress is split evenly over the groups, and a source with both edits and deletes
        // counts twice. For example, 3 edited sources plus 1 deleting source gives 0.25 per group.
        float progressEach = 1 / ((float)changesBySource.Keys.Count + deletedBySource.Keys.Count);

        var notifier = new RecordChangeNotifier(DataMessenger, AppMessenger);

        foreach (var (source, sc) in changesBySource)
        {
            status.ThrowIfCancellationRequested();

            var insertIdRanges = sc
                .Where(c => c.Operation == RecordSourceOperation.Insert)
                .Select(c => c.IdRange)
                .ToReadOnly();
            var updateIdRanges = sc
                .Where(c => c.Operation == RecordSourceOperation.Update)
                .Select(c => c.IdRange)
                .ToReadOnly();

            // Single-id changes, such as 5..5, are loaded through one key-list filter per 1000
            // keys. Multi-id changes, such as 10..14, become OR-combined key-range filters, also
            // 1000 per query.
            var uniqueIdChanges = sc
                .Where(c => c.IdRange.Length == 1)
                .Select(c => c.IdRange.Begin)
                .ToReadOnly() ?? ReadOnlyArray<int>.Empty;
            var idRanges = sc
                .Where(c => c.IdRange.Length > 1)
                .Select(c => c.IdRange)
                .ToReadOnly();

            var changedRecords = new List<IRecord>();

            foreach (var idBatch in uniqueIdChanges.Batch(1000))
            {
                var range = new RecordRange(new PrimaryKeyInFilter(idBatch));
                changedRecords.AddRange(await repo.Select(source, range));
            }

            foreach (var idRangeBatch in idRanges.Batch(1000))
            {
                var recordFilter = new RecordFilterList(RecordFilterCombineMethod.Or);
                foreach (var idRange in idRangeBatch)
                {
                    recordFilter.Add(new PrimaryKeyRangeFilter(idRange.Begin, idRange.End));
                }

                changedRecords.AddRange(await repo.Select(source, new RecordRange(recordFilter)));
            }

            // Each reloaded record is classed by whether its key lies in an insert range or an
            // update range. A key found in both kinds of range is reported both ways. Rows deleted
            // since the change was logged are simply missing from the results.
            notifier.AddInserts(source, changedRecords.Where(r => insertIdRanges.Any(i => i.Contains(r.PrimaryKey))).ToReadOnly());
            notifier.AddUpdates(source, changedRecords.Where(r => updateIdRanges.Any(i => i.Contains(r.PrimaryKey))).ToReadOnly());
            records.AddRange(changedRecords);

            status.PercentComplete += progressEach;
        }

        foreach (var (source, sc) in deletedBySource)
        {
            status.ThrowIfCancellationRequested();

            // Parent ids are resolved only for child sources whose parent source can be found.
            // Otherwise parent stays empty, and every delete is grouped under RecordKey.Empty.
            var parentType = (source as IChildSource)?.ParentType;
            var parentSource = ((IRecordSourceProvider)Sources).GetSource(parentType);
            var parent = ReadOnlyArray<DatabaseId>.Empty;
            if (parentSource != null)
            {
                var parentIds = sc.Select(c => c.ParentId).Where(i => i > 0).ToReadOnly();
                parent = await repo.FindDatabaseIds(parentSource, parentIds);
            }

            // RecordKey.Empty is always added as the first entry, so deletes with no resolvable
            // parent (none, or one deleted with them) are still reported under it. Parent ids that
            // are not positive are never looked up.
            var parentKeys = parent.Select(i => i.RecordKey).Prepend(RecordKey.Empty).ToReadOnly();
            var byParent = new Dictionary<RecordKey, IReadOnlyArray<RecordKey>>();
            foreach (var p in parentKeys)
            {
                // Each change's id range is expanded into one key per id. For example, a change
                // with ParentId 7 and ids 3..4, where parent 7 was found, yields keys 3 and 4
                // under parent 7's key.
                var keys = sc.Where(c => p.Equals(RecordKey.Empty)
                        ? !parent.Any(i => i.RecordKey.PrimaryKey == c.ParentId)
                        : c.ParentId == p.PrimaryKey)
                    .SelectMany(c => RecordKey.CreateEach(source.RecordType, c.IdRange))
                    .ToReadOnly();
                byParent.Add(p, keys);
            }
            notifier.AddDeletes(source, byParent, parent);
        }

        // Notification is not awaited; faults are only logged. Progress is therefore set to
        // complete before listeners have run.
        notifier.Notify().HandleFaulted(LogAspect.Tasks_BackgroundOperation);

        status.PercentComplete = 1;

        return records.AsReadOnlyArray();
    }

    /// <summary>
    /// Checking and disabling the timer first keeps polls from overlapping and ends the call if the
    /// repository was stopped. The early return here comes before the try/finally block, so a
    /// skipped tick does not re-enable the timer.
    /// </summary>
    protected async Task PollForChanges()
    {
        try
        {
            if (!_updateTimer.Enabled)
            {
                return;
            }

            _updateTimer.Enabled = false;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        CaseScopedExecutionToken? changeToken = null;
        try
        {
            // If no case context can be held, this tick is skipped. The finally block still
            // re-enables the timer.
            if (!CaseContext.TryHold(out var caseContext))
            {
                return;
            }

            using (caseContext)
            {
                var changes = ReadOnlyArray<RecordSourceChange>.Empty;
                var users = ReadOnlyArray<User>.Empty;
                var records = ReadOnlyArray<IRecord>.Empty;

                using (var repo = await OpenRead(disallowRetries: true))
                {
                    // Selects changes newer than _lastChangeId that the current user did not make,
                    // newest first.
                    var range = new RecordRange(
                        new RecordFilterList(RecordFilterCombineMethod.And)
                        {
                            new PrimaryKeyInequalityFilter(_lastChangeId, ComparisonOperator.GreaterThan),
                            new NotChangedByFilter(User.AutoId),
                        });
                    range.Order = RecordOrder.ByPrimaryKey(Sources.Changes, isAscending: false);

                    changes = await repo.Select<RecordSourceChange>(range);
                    if (changes.Count == 0)
                    {
                        return;
                    }

                    // Loads one User for each distinct ChangedBy value, to be used in the summary
                    // message.
                    var userRange = new RecordRange(
                        new PrimaryKeyInFilter(
                            changes.Select(c => c.ChangedBy).Distinct().ToArray()));
                    users = await repo.Select<User>(userRange);

                    var activities = new List<RecordSourceActivity>();
                    // Because changes are sorted newest first, Last() picks the change with the
                    // lowest key in this batch for each user.
                    foreach (var i in changes.GroupBy(c => c.ChangedBy))
                    {
                        activities.Add(i.Last().Activity);
                    }
                    AppMessenger.Send(new UserActivityMessage(activities.AsReadOnlyArray()));

                    changeToken = ChangesOp.CreateToken(caseContext);
                    records = await changeToken.Run(
                        (s) => Propagate(changes, repo, s.ToRange(0.75f)));
                }

                // The watermark moves only after Propagate succeeds. After a DatabaseBusyException
                // or any other failure, the same changes are read again on the next tick.
                _lastChangeId = changes.Max(c => c.AutoId);
                AppMessenger.Notify(GetMessage(changes, records, users));
            }
        }
        catch (DatabaseBusyException)
        {
            // when we can't contact the database then other processes are probably doing work
            // ignore this time and wait until the next operation
        }
        finally
        {
            // Runs after early returns and failures as well. An ObjectDisposedException here means
            // StopTransactionQueue has already disposed the timer.
            changeToken?.Dispose();

            try
            {
                _updateTimer.Enabled = true;
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// The caption is the label of the first media record, or else the label of the first notebook
    /// that does not require an attachment.
    /// </summary>
    protected static string? GetMessage(
        IReadOnlyArray<RecordSourceChange> changes,
        IReadOnlyArray<IRecord> records,
        IReadOnlyArray<User> users)
    {
        var caption = records.OfType<IMediaRecord>().FirstOrDefault()?.GetLabel()
            ?? records.OfType<Notebook>().Where(n => !n.IsAttachmentRequired).FirstOrDefault()?.GetLabel();

        return GetMessage(changes, caption, users);
    }

    /// <summary>
    /// Builds the summary by counts. Three Insert changes of ids 10..12 captioned Report give
    /// "added 'Report' and 2 other items". Mixed operations totaling 5 ids give "made 5 changes".
    /// Deletes drop the caption and read "deleted 3 items". The subject is "Other people" for more
    /// than one user, the user's name for exactly one, and "Someone" for none.
    /// </summary>
    protected static string GetMessage(
        IReadOnlyArray<RecordSourceChange> changes,
        string? firstRecordCaption,
        IReadOnlyArray<User> users)
    {
        var totalRecordChanges = changes.Sum(c => c.EndId - c.BeginId + 1);
        var operations = changes.SelectDistinctToArray(c => c.Operation);

        var actionDescription = "made " + "change".ToQuantity(totalRecordChanges);
        if (operations.Length == 1)
        {
            actionDescription = operations[0] switch
            {
                RecordSourceOperation.Insert => "added",
                RecordSourceOperation.Update => "changed",
                RecordSourceOperation.Delete => "deleted",
                _ => "changed",
            };
            if (operations[0] == RecordSourceOperation.Delete)
            {
                firstRecordCaption = null;
            }
            if (string.IsNullOrEmpty(firstRecordCaption))
            {
                actionDescription += " " + "item".ToQuantity(totalRecordChanges);
            }
            else
            {
                actionDescription += $" '{firstRecordCaption}'";
                if (totalRecordChanges == 2)
                {
                    actionDescription += $" and 1 other item";
                }
                else if (totalRecordChanges > 2)
                {
                    actionDescription += $" and {totalRecordChanges - 1} other items";
                }
            }
        }

        return users.Count > 1
            ? $"Other people {actionDescription}."
            : $"{users.FirstOrDefault()?.Name ?? "Someone"} {actionDescription}.";
    }

    #endregion

    #region Event handlers

    /// <summary>
    /// A retryable DatabaseException is retried while RetryCount is 0 to 29, with a delay of 100 ms
    /// × (RetryCount + 1). That runs from 100 ms up to 3000 ms, or 46.5 s across all 30 retries. A
    /// busy message is sent on each retry. Any other error leaves e unchanged.
    /// </summary>
    private void Work_Errored(object? sender, WorkErrorEventArgs e)
    {
        if (e.Error is DatabaseException databaseEx && databaseEx.CanRetry && e.RetryCount < BusyRetryCount)
        {
            e.RetryDelay = TimeSpan.FromMilliseconds(BusyRetryWait * (e.RetryCount + 1));
            e.Retry = true;
            AppMessenger.Send(new CaseDatabaseBusyMessage());
        }
    }

    private void DatabaseSettings_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        RefreshChangePollingInterval();
    }

    /// <summary>
    /// System.Timers.Timer rejects an interval above Int32.MaxValue milliseconds, so longer
    /// settings are clamped to that value.
    /// </summary>
    private void RefreshChangePollingInterval()
    {
        _updateTimer.Interval = Math.Min(
            int.MaxValue,
            OblaRoContext.AppSettings.DatabaseSettings.ChangePollingInterval.TotalMilliseconds);
    }

    /// <summary>
    /// Elapsed fires on a thread-pool thread. The poll task is not awaited, and its faults are only
    /// logged.
    /// </summary>
    private void HandleUpdateIntervalElapsed(object? sender, ElapsedEventArgs e)
    {
        PollForChanges().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets the operation used for performing case database mutations.
    /// </summary>
    protected CaseScopedOperation CommandOp { get; }

    /// <summary>
    /// Gets the operation used for propagating potential change records that were modified
    /// in the database.
    /// </summary>
    protected CaseScopedOperation ChangesOp { get; }

    /// <summary>
    /// Gets the operation used for performing read-only case database queries.
    /// </summary>
    protected WorkOperation QueryOp { get; }

    /// <summary>
    /// Gets the provider of columns and tables in the database. Column ordinal values depend
    /// on the current version of the database schema.
    /// </summary>
    protected IRecordSources Sources { get; }

    /// <summary>
    /// Gets the context containing cached data about current database records.
    /// </summary>
    protected IDataContext DataContext { get; }

    /// <summary>
    /// Gets the connection to the underlying case database.
    /// </summary>
    protected ICaseDatabase Database { get; }

    /// <summary>
    /// Gets the application-level message bus.
    /// </summary>
    public IMessenger AppMessenger => OblaRoContext.AppMessenger;

    /// <summary>
    /// Gets the case-level message bus.
    /// </summary>
    public IChangeMessenger DataMessenger { get; }

    /// <summary>
    /// Read transactions use both the work lock and the transaction lock; write transactions use
    /// neither. PendingWriteTransactionCount reports the write queue's Count.
    /// </summary>
    private TransactionQueue ReadTransactions { get; } = new(useWorkLock: true, useTransactionLock: true);

    private TransactionQueue WriteTransactions { get; } = new(useWorkLock: false, useTransactionLock: false);

    /// <summary>
    /// Gets if there are pending write transactions that have yet to complete.
    /// </summary>
    public bool HasPendingWriteTransactions => PendingWriteTransactionCount > 0;

    /// <summary>
    /// Gets the number of pending write transactions that have yet to complete.
    /// </summary>
    public int PendingWriteTransactionCount => WriteTransactions.Count;

    /// <summary>
    /// Gets the logged-in user for this case database.
    /// </summary>
    public User User { get; }

    #endregion

    #region Related types

    /// <summary>
    /// Base class for the read and write contexts. Each property reads the owning repository's
    /// member at the time of access, so a context shares its owner's messengers, data context, case
    /// context, database, sources and user.
    /// </summary>
    internal class RepositoryContextInternal : Disposable
    {
        public RepositoryContextInternal(Repository owner)
        {
            Owner = owner;
        }

        private Repository Owner { get; }

        protected IChangeMessenger DataMessenger => Owner.DataMessenger;

        protected IMessenger AppMessenger => Owner.AppMessenger;

        protected IDataContext DataContext => Owner.DataContext;

        protected ICaseContextSource CaseContext => Owner.CaseContext;

        protected ICaseDatabase Database => Owner.Database;

        protected IRecordSources Sources => Owner.Sources;

        protected User User => Owner.User;
    }

    #endregion
}
