/*
 * Carries one batch of record changes, split into created, updated and deleted arrays, together
 * with the source that raised them. All joins the three into one read-only view, in that order,
 * and builds it anew on each read.
 */
using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo.Models;

public class RecordsChangedEventArgs : EventArgs
{
    public RecordsChangedEventArgs(IReadOnlyArray<IRecord> created, IReadOnlyArray<IRecord> updated, IReadOnlyArray<IRecord> deleted, IRecordSource source)
    {
        Created = created;
        Updated = updated;
        Deleted = deleted;
        Source = source;
    }

    public IReadOnlyArray<IRecord> All =>
        new CompositeReadOnlyArray<IRecord>([Created, Updated, Deleted], true);

    public IReadOnlyArray<IRecord> Created { get; }
    public IReadOnlyArray<IRecord> Updated { get; }
    public IReadOnlyArray<IRecord> Deleted { get; }
    public IRecordSource Source { get; }
}
