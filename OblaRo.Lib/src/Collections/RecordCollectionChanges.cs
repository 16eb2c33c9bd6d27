/*
 * Summarises a batch of record collection changes for consumers. The raw entries are first
 * consolidated by the base class's RemoveRedundancies and then split by change type into added
 * records, removed record keys and records whose index changed. The results are stored in the base
 * CollectionChanges properties and read back through new, record-typed properties that cast them.
 * The static factories build entry lists from plain arrays of added or removed records or keys and
 * pass them through the same constructor, so consolidation and splitting apply to them as well.
 */
using System.Collections;
using OblaRo.Models;

namespace OblaRo.Collections;

/// <summary>
///     Describes a change to a record collection.
/// </summary>
public class RecordCollectionChanges : CollectionChanges, IRecordCollectionChanges
{
    /// <summary>
    /// Removes carry a RecordKey, while adds and index changes carry the IRecord; an entry whose
    /// change type and item type do not pair up this way throws ArgumentOutOfRangeException.
    /// </summary>
    public RecordCollectionChanges(IReadOnlyCollection<RecordCollectionChange> changes)
    {
        var added = new List<IRecord>();
        var removed = new List<RecordKey>();
        var id = new List<IRecord>();

        var consolidatedChanges = RemoveRedundancies(changes);

        foreach (var change in consolidatedChanges)
            switch (change.Change)
            {
                case ItemChange.ItemChangeType.Remove when change.Item is RecordKey removedId:
                    removed.Add(removedId);
                    continue;
                case ItemChange.ItemChangeType.Add when change.Item is IRecord addedRecord:
                    added.Add(addedRecord);
                    continue;
                case ItemChange.ItemChangeType.ChangeIndex when change.Item is IRecord indexChangedRecord:
                    id.Add(indexChangedRecord);
                    continue;
                default:
                    throw new ArgumentOutOfRangeException();
            }

        base.Changes = consolidatedChanges.ToReadOnly();
        base.Added = added.AsReadOnlyArray();
        base.Removed = removed.AsReadOnlyArray();
        base.IndexChanged = id.AsReadOnlyArray();
    }

    /// <summary>
    /// An empty batch: every list is an empty array rather than null.
    /// </summary>
    public RecordCollectionChanges()
    {
        base.Changes = ReadOnlyArray<RecordCollectionChange>.Empty;
        base.Added = ReadOnlyArray<IRecord>.Empty;
        base.Removed = ReadOnlyArray<RecordKey>.Empty;
        base.IndexChanged = ReadOnlyArray<IRecord>.Empty;
    }

    public new IEnumerator<RecordCollectionChange> GetEnumerator()
    {
        return Changes.GetEnumerator();
    }

    IEnumerator<RecordCollectionChange> IEnumerable<RecordCollectionChange>.GetEnumerator()
    {
        return Changes.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return ((IEnumerable) Changes).GetEnumerator();
    }


    /// <summary>
    /// Adds and removes are numbered from zero independently, so added [a, b] and removed [c] give
    /// Add(a, 0), Add(b, 1) and Remove(c's key, 0).
    /// </summary>
    public static RecordCollectionChanges Create(IReadOnlyArray<IRecord> added, IReadOnlyArray<IRecord> removed)
    {
        var changes = new List<RecordCollectionChange>(added.Count + removed.Count);
        changes.AddRange(added.Select((n, i) => new RecordCollectionAdd(n, i)));
        changes.AddRange(removed.Select((n, i) => new RecordCollectionRemove(n, i)));
        return new RecordCollectionChanges(changes);
    }

    public static RecordCollectionChanges CreateAdded(IReadOnlyArray<IRecord> added)
    {
        var changes = new List<RecordCollectionChange>(added.Count);
        changes.AddRange(added.Select((n, i) => new RecordCollectionAdd(n, i)));
        return new RecordCollectionChanges(changes);
    }

    /// <summary>
    /// Removal entries keep only each record's key.
    /// </summary>
    public static RecordCollectionChanges CreateRemoved(IReadOnlyArray<IRecord> removed)
    {
        return CreateRemoved(removed.SelectToReadOnly(r => r.RecordKey));
    }

    public static RecordCollectionChanges CreateRemoved(IReadOnlyArray<RecordKey> removed)
    {
        var changes = new List<RecordCollectionChange>(removed.Count);
        changes.AddRange(removed.Select((n, i) => new RecordCollectionRemove(n, i)));
        return new RecordCollectionChanges(changes);
    }

    public new IReadOnlyArray<RecordCollectionChange> Changes => (IReadOnlyArray<RecordCollectionChange>) base.Changes;
    public new IReadOnlyArray<IRecord> Added => (IReadOnlyArray<IRecord>) base.Added;
    public new IReadOnlyArray<RecordKey> Removed => (IReadOnlyArray<RecordKey>) base.Removed;
    public new IReadOnlyArray<IRecord> IndexChanged => (IReadOnlyArray<IRecord>) base.IndexChanged;
}
