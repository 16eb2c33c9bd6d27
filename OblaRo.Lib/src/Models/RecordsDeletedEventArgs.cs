/*
 * Marks a batch of records as deleted. It can wrap either a whole read-only array or a single
 * record.
 */
using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo.Models;

public class RecordsDeletedEventArgs : RecordsEventArgs
{
    public RecordsDeletedEventArgs(IReadOnlyArray<IRecord> items, IRecordSource source)
      : base(items, source) {	}
    public RecordsDeletedEventArgs(IRecord item, IRecordSource source)
      : base(item, source) {	}
}
