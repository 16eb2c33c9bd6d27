using OblaRo.Collections;

namespace OblaRo;

/// <summary>
/// An element of a hierarchy that holds children.
/// </summary>
public interface IParent : IHasChildren
{
    /// <summary>
    /// How many children the parent has.
    /// </summary>
    int ChildCount { get; }
}

/// <summary>
/// A <see cref="IParent"/> whose children are of a particular type.
/// </summary>
public interface IParent<out TChild> : IParent
{
    new IReadOnlyArray<TChild> Children { get; }
}
