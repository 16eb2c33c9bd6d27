using OblaRo.Collections;

namespace OblaRo;

/// <summary>
/// An element of a hierarchy that exposes all of its descendants (children, their children, and
/// so on) and reports when that set changes.
/// </summary>
public interface IHasDescendants : IHasChildren
{
    event EventHandler<CollectionChangeEventArgs>? DescendantCollectionChanged;

    IReadOnlyArray<IChild> Descendants { get; }
}
