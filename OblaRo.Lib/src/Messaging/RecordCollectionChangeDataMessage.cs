/*
 * Wraps a set of record collection changes. Its change list, added records, removed keys and
 * index-changed records are read from Source each time they are accessed, not stored.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Messaging;

public class RecordCollectionChangeDataMessage(IRecordCollectionChanges changes) : Message
{
    public IRecordCollectionChanges Source { get; } = changes;

    public IReadOnlyArray<RecordCollectionChange> Changes => Source.Changes;
    public IReadOnlyArray<IRecord> Added => Source.Added;
    public IReadOnlyArray<RecordKey> Removed => Source.Removed;
    public IReadOnlyArray<IRecord> IndexChanged => Source.IndexChanged;
}
