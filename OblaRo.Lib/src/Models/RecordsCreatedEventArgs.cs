/*
 * Marks a batch of records as created. It can wrap either a whole read-only array or a single
 * record.
 */
using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo.Models;

public class RecordsCreatedEventArgs : RecordsEventArgs
{
    public RecordsCreatedEventArgs(IReadOnlyArray<IRecord> items, IRecordSource source)
      : base(items, source) {	}
    public RecordsCreatedEventArgs(IRecord item, IRecordSource source)
      : base(item, source) {	}
}
