/*
 * This message carries no data, so its type alone is what receivers get.
 */
namespace OblaRo.Messaging;

public class CaseRecordDescendantsChangedDataMessage : Message
{
}
