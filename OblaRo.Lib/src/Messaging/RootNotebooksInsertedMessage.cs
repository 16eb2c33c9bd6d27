/*
 * Specializes the root-records-inserted message for notebooks and passes the inserted array to the
 * base.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Messaging;

public class RootNotebooksInsertedMessage(IReadOnlyArray<Notebook> value) : RootRecordsInsertedMessage<Notebook>(value)
{
}
