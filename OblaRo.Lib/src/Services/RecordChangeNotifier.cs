/*
 * Buffers the inserted, updated and deleted records that callers report, all under one lock, and
 * sends them out when Notify is called. Notify copies and clears the buffers before sending
 * anything. It then awaits the updates, sends one deleted message for all keys, sends the removed
 * and added child messages per parent, and sends a descendants-changed message to each changed
 * parent and to each of its ancestors. Top-level inserts and deletes go last, through the app
 * messenger. The TryGet methods read copies without clearing anything.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Messaging;
using OblaRo.Models;

namespace OblaRo.Services;

/// <summary>
/// Collects the records that a repository scope inserted, updated and deleted, and tells the
/// loaded records and the views about them once the changes are committed.
/// </summary>
public class RecordChangeNotifier
{
    /// <summary>
    /// One lock guards all five buffers; every add and copy takes it, while Notify sends its
    /// messages outside it.
    /// </summary>
    private readonly object _sync = new();
    private readonly List<IRecord> _inserts = new();
    private readonly List<IRecord> _updates = new();
    /// <summary>
    /// Deleted child keys grouped by parent key; a parent reported in several calls builds up one
    /// list, and repeated keys are kept.
    /// </summary>
    private readonly Dictionary<RecordKey, List<RecordKey>> _deletesByParentKey = new();
    /// <summary>
    /// Deletes under the empty parent key stay paired with their source, because SendRootDeletes
    /// picks the message from the source's record type.
    /// </summary>
    private readonly List<(IRecordSource Source, IReadOnlyList<RecordKey> Keys)> _rootDeletes = new();
    /// <summary>
    /// Parent ids from AddDeletes; Notify expands each one to itself and its ancestors.
    /// </summary>
    private readonly List<DatabaseId> _changedParents = new();

    public RecordChangeNotifier(IChangeMessenger dataMessenger, IMessenger appMessenger)
    {
        DataMessenger = dataMessenger;
        AppMessenger = appMessenger;
    }

    protected IChangeMessenger DataMessenger { get; }

    protected IMessenger AppMessenger { get; }

    public void AddInserts(IRecordSource source, IReadOnlyList<IRecord> records)
    {
        // Records are appended as given, so a record added twice is sent twice.
        lock (_sync)
            _inserts.AddRange(records);
    }

    public void AddUpdates(IRecordSource source, IReadOnlyList<IRecord> records)
    {
        lock (_sync)
            _updates.AddRange(records);
    }

    /// <summary>
    /// Adds deleted records, by the key of their parent; records without a parent are under the
    /// empty key. The parents' descendants count as changed.
    /// </summary>
    public void AddDeletes(IRecordSource source, IReadOnlyDictionary<RecordKey, IReadOnlyArray<RecordKey>> keysByParentKey, IReadOnlyArray<DatabaseId> parentIds)
    {
        lock (_sync)
        {
            // A pair such as parent P with keys [a, b] is added to P's list, while a pair under
            // the empty key goes to the root deletes instead.
            foreach (var (parentKey, keys) in keysByParentKey.Select(p => (p.Key, p.Value)))
            {
                if (parentKey.IsEmpty)
                {
                    _rootDeletes.Add((source, keys));
                    continue;
                }

                if (!_deletesByParentKey.TryGetValue(parentKey, out var list))
                    _deletesByParentKey.Add(parentKey, list = new List<RecordKey>());
                list.AddRange(keys);
            }

            _changedParents.AddRange(parentIds);
        }
    }

    public bool TryGetInserts(out IReadOnlyList<IRecord> records)
    {
        lock (_sync)
            records = _inserts.ToReadOnly();
        // The count is checked on the copy outside the lock; the buffers are not cleared, so
        // Notify still sends these records.
        return records.Count > 0;
    }

    public bool TryGetUpdates(out IReadOnlyList<IRecord> records)
    {
        lock (_sync)
            records = _updates.ToReadOnly();
        return records.Count > 0;
    }

    /// <summary>
    /// Sends what was collected and starts over: updated records reach their loaded copies,
    /// deleted records are marked deleted, parents learn of their added and removed children, and
    /// the views learn of new and removed top-level records.
    /// </summary>
    public async Task Notify()
    {
        IReadOnlyArray<IRecord> inserts, updates;
        Dictionary<RecordKey, List<RecordKey>> deletesByParentKey;
        IReadOnlyArray<(IRecordSource Source, IReadOnlyList<RecordKey> Keys)> rootDeletes;
        IReadOnlyArray<DatabaseId> changedParents;

        // Copying and clearing under the same lock means that changes added while the messages are
        // being sent go to the next Notify and are sent only once.
        lock (_sync)
        {
            inserts = _inserts.ToReadOnly();
            updates = _updates.ToReadOnly();
            deletesByParentKey = new Dictionary<RecordKey, List<RecordKey>>(_deletesByParentKey);
            rootDeletes = _rootDeletes.ToReadOnly();
            changedParents = _changedParents.ToReadOnly();
            _inserts.Clear();
            _updates.Clear();
            _deletesByParentKey.Clear();
            _rootDeletes.Clear();
            _changedParents.Clear();
        }

        if (updates.Count > 0)
            await DataMessenger.SendChangedAsync(updates);

        // Child and root deletes share one SendDeleted call; for example, two keys under P and one
        // root key give three keys.
        var deletedKeys = deletesByParentKey.Values.SelectMany(k => k).Concat(rootDeletes.SelectMany(d => d.Keys)).ToReadOnly();
        if (deletedKeys.Count > 0)
            DataMessenger.SendDeleted(deletedKeys);

        foreach (var (parentKey, keys) in deletesByParentKey.Select(p => (p.Key, p.Value)))
            DataMessenger.Send(new CaseRecordChildCollectionChangedDataMessage(parentKey, RecordCollectionChanges.CreateRemoved(keys.ToReadOnly())), parentKey);

        // Inserted children whose parent key is empty are skipped here.
        foreach (var group in inserts.OfType<IChildRecord>().Where(c => !c.ParentKey.IsEmpty).GroupBy(c => c.ParentKey))
            DataMessenger.Send(new CaseRecordChildCollectionChangedDataMessage(group.Key, RecordCollectionChanges.CreateAdded(group.ToReadOnly<IRecord>())), group.Key);

        var insertParents = inserts.OfType<IChildRecord>().Where(c => c.Parent is not null).Select(c => c.Parent.DatabaseId);
        // Empty ids are dropped before expansion; a parent C under A and B gives the keys A, B and
        // C, and Distinct sends each key once even when several changes share ancestors.
        foreach (var ancestorKey in changedParents.Concat(insertParents).Where(p => !p.IsEmpty).SelectMany(p => p.Ancestors.Append(p)).Select(a => a.RecordKey).Distinct())
            DataMessenger.Send(new CaseRecordDescendantsChangedDataMessage(), ancestorKey);

        await SendRootInserts(inserts);
        await SendRootDeletes(rootDeletes);
    }

    private async Task SendRootInserts(IReadOnlyArray<IRecord> inserts)
    {
        // One message is sent per media type, on that type's own channel.
        foreach (var group in inserts.OfType<IL1Media>().GroupBy(m => m.MediaType))
            await AppMessenger.SendAsync(new RootMediaInsertedMessage(group.ToReadOnly()), new MediaTypeChannel(group.Key));

        // Only notebooks with ParentId 0 count as top level, whereas every inserted highlighter is
        // sent.
        var rootNotebooks = inserts.OfType<Notebook>().Where(n => n.ParentId == 0).ToReadOnly();
        if (rootNotebooks.Count > 0)
            await AppMessenger.SendAsync(new RootNotebooksInsertedMessage(rootNotebooks));

        var highlighters = inserts.OfType<Highlighter>().ToReadOnly();
        if (highlighters.Count > 0)
            await AppMessenger.SendAsync(new HighlightersInsertedMessage(highlighters));
    }

    private async Task SendRootDeletes(IReadOnlyArray<(IRecordSource Source, IReadOnlyList<RecordKey> Keys)> rootDeletes)
    {
        foreach (var (source, keys) in rootDeletes)
        {
            var primaryKeys = keys.Select(k => k.PrimaryKey).ToReadOnly();
            // The source is tested in this order, and a source that matches none of the three
            // sends nothing.
            if (typeof(IL1Media).IsAssignableFrom(source.RecordType))
                await AppMessenger.SendAsync(new RootMediaDeletedMessage(primaryKeys));
            else if (source.IsSourceForType<Notebook>())
                await AppMessenger.SendAsync(new RootNotebooksDeletedMessage(primaryKeys));
            else if (source.IsSourceForType<Highlighter>())
                await AppMessenger.SendAsync(new HighlightersDeletedMessage(primaryKeys));
        }
    }
}
