/*
 * A data-free message; the change messenger shares one instance among all changed handlers.
 */
namespace OblaRo.Messaging;

public class RecordChangedDataMessage : Message
{
}
