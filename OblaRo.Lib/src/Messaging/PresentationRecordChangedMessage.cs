/*
 * A data-free presentation message that receivers recognize only by its type.
 */
namespace OblaRo.Messaging;

public class PresentationRecordChangedMessage : PresentationMessage
{
}
