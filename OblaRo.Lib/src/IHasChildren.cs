/*
 * Exposes a node's children as a read-only array and reports changes to that collection.
 */
using OblaRo.Collections;

namespace OblaRo;

public interface IHasChildren
{
    bool HasChildren { get; }

    IReadOnlyArray<IChild> Children { get; }

    event EventHandler<CollectionChangeEventArgs>? ChildCollectionChanged;
}
