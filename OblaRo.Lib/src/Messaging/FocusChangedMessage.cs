/*
 * Adds no members to MediaBarMessage, so receivers tell it apart only by its type.
 */
namespace OblaRo.Messaging;

public class FocusChangedMessage : MediaBarMessage
{
}
