/*
 * The shared async base type for media bar messages; it adds no members of its own.
 */
namespace OblaRo.Messaging;

public class MediaBarMessage : AsyncMessage
{
}
