namespace OblaRo;

/// <summary>
/// Marks an item that the user can pick up and drag, such as a tree node or a file system item;
/// where it may be dropped is decided by the <see cref="ICanAcceptDrop"/> target.
/// </summary>
public interface IDraggable
{
}
