/*
 * Exposes a node's parent as an IParent, which may be null.
 */
namespace OblaRo;

public interface IHasParent
{
    IParent? Parent { get; }
}
