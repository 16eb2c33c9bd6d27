/*
 * Marks a batch of records as updated. It can wrap either a whole read-only array or a single
 * record.
 */
using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo.Models;

public class RecordsUpdatedEventArgs : RecordsEventArgs
{
    public RecordsUpdatedEventArgs(IReadOnlyArray<IRecord> items, IRecordSource source)
      : base(items, source) {	}
    public RecordsUpdatedEventArgs(IRecord item, IRecordSource source)
      : base(item, source) {	}
}
