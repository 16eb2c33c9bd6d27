/*
 * The common async base type for presentation messages; it adds no members of its own.
 */
namespace OblaRo.Messaging;

public class PresentationMessage : AsyncMessage
{
}
