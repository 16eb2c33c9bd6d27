/*
 * Defines message types for record changes. Inserted records are carried as the records
 * themselves, and deletions are carried only as integer primary keys. The Root variants restrict
 * insertion to records that are also ICaseRecord and IParentRecord. Media and notebook deletion,
 * media insertion and highlighter changes have their own subclasses. Selection and user-activity
 * messages derive from Message rather than AsyncMessage. Every constructor stores the array it is
 * given without checking it.
 */
using OblaRo.Models;
using OblaRo.Collections;
using OblaRo.Messaging;

namespace OblaRo.Messaging
{
    public class RootMediaInsertedMessage : RootRecordsInsertedMessage<IL1Media>
    {
        public RootMediaInsertedMessage(IReadOnlyArray<IL1Media> value) : base(value) { }
    }

    public class RootNotebooksDeletedMessage : RootRecordsDeletedMessage
    {
        public RootNotebooksDeletedMessage(IReadOnlyArray<int> value) : base(value) { }
    }

    public class RootMediaDeletedMessage : RootRecordsDeletedMessage
    {
        public RootMediaDeletedMessage(IReadOnlyArray<int> value) : base(value) { }
    }

    /// <summary>
    /// T must also be ICaseRecord and IParentRecord, on top of the IRecord that the base requires.
    /// </summary>
    public class RootRecordsInsertedMessage<T> : RecordsInsertedMessage<T> where T : ICaseRecord, IParentRecord, IRecord
    {
        public RootRecordsInsertedMessage(IReadOnlyArray<T> value) : base(value) { }
    }

    public class RootRecordsDeletedMessage : RecordsDeletedMessage
    {
        public RootRecordsDeletedMessage(IReadOnlyArray<int> keys) : base(keys) { }
    }

    public class RecordsInsertedMessage<T> : AsyncMessage where T : IRecord
    {
        public RecordsInsertedMessage(IReadOnlyArray<T> value)
        {
            Records = value;
        }

        public IReadOnlyArray<T> Records { get; }
    }

    /// <summary>
    /// Only the integer keys are carried, not the deleted records themselves.
    /// </summary>
    public class RecordsDeletedMessage : AsyncMessage
    {
        public RecordsDeletedMessage(IReadOnlyArray<int> keys)
        {
            PrimaryKeys = keys;
        }

        public IReadOnlyArray<int> PrimaryKeys { get; }
    }

    public class HighlightersInsertedMessage : RecordsInsertedMessage<Highlighter>
    {
        public HighlightersInsertedMessage(IReadOnlyArray<Highlighter> value) : base(value) { }
    }

    public class HighlightersDeletedMessage : RecordsDeletedMessage
    {
        public HighlightersDeletedMessage(IReadOnlyArray<int> keys) : base(keys) { }
    }

    /// <summary>
    /// IsShowInViewerRequested defaults to false, so a plain selection change does not ask for the
    /// viewer.
    /// </summary>
    public class RecordSelectionChangedMessage : Message
    {
        public RecordSelectionChangedMessage(IReadOnlyArray<IRecord> value, bool isShowInViewerRequested = false)
        {
            IsShowInViewerRequested = isShowInViewerRequested;
            Records = value;
        }

        public IReadOnlyArray<IRecord> Records { get; }

        public bool IsShowInViewerRequested { get; }
    }

    /// <summary>
    /// Carries the list of RecordSourceActivity entries exactly as it was passed in.
    /// </summary>
    public class UserActivityMessage : Message
    {
        public UserActivityMessage(IReadOnlyArray<RecordSourceActivity> activity)
        {
            Activity = activity;
        }

        public IReadOnlyArray<RecordSourceActivity> Activity { get; }
    }
}
