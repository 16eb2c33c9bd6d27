/*
 * Adds the key of a parent record to the collection-change message; all the change lists come from
 * the base class.
 */
using OblaRo.Collections;

namespace OblaRo.Messaging;

public class CaseRecordChildCollectionChangedDataMessage(RecordKey parentKey, IRecordCollectionChanges changes)
    : RecordCollectionChangeDataMessage(changes)
{
    public RecordKey ParentKey { get; } = parentKey;
}
