/*
 * Carries the single record that a changing handler registered for.
 */
using OblaRo.Models;

namespace OblaRo.Messaging;

public class RecordChangingDataMessage : Message
{
    public RecordChangingDataMessage(IRecord value)
    {
        Record = value;
    }
    public IRecord Record { get; }
}
