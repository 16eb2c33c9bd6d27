/*
 * Carries one or more child record keys in ChildKeys. The single-key constructor wraps its key in
 * a one-element read-only array and hands it to the array constructor.
 */
using OblaRo.Collections;

namespace OblaRo.Messaging;

public class CaseRecordChildAssociatedDeletedDataMessage : Message
{
    public CaseRecordChildAssociatedDeletedDataMessage(RecordKey childKey)
        : this(ReadOnlyArray.AsReadOnlyArrayOf(childKey))
    {
    }
    public CaseRecordChildAssociatedDeletedDataMessage(IReadOnlyArray<RecordKey> childKeys)
    {
        ChildKeys = childKeys;
    }
    public IReadOnlyArray<RecordKey> ChildKeys { get; }
}
