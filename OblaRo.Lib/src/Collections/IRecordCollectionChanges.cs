using OblaRo.Models;

namespace OblaRo.Collections;

/// <summary>
/// Changes to a collection of records: records added or moved, keys of records removed.
/// </summary>
public interface IRecordCollectionChanges : ICollectionChanges, IEnumerable<RecordCollectionChange>
{
    new IReadOnlyArray<RecordCollectionChange> Changes { get; }

    new IReadOnlyArray<IRecord> Added { get; }

    new IReadOnlyArray<RecordKey> Removed { get; }

    new IReadOnlyArray<IRecord> IndexChanged { get; }
}
