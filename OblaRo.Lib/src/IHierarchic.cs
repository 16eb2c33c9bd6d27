using OblaRo.Collections;

namespace OblaRo;

/// <summary>
/// An element of a hierarchy, which may have a parent and children.
/// </summary>
public interface IHierarchic : IHasParent, IHasChildren
{
    bool HasParent { get; }
}

/// <summary>
/// An element of a hierarchy whose descendants (children, their children, and so on) can change.
/// </summary>
public interface IAncestor : IParent, IHasDescendants
{
}

/// <summary>
/// An element of a hierarchy that is held by a parent.
/// </summary>
public interface IChild : IHierarchic
{
    new IParent? Parent { get; set; }
}

/// <summary>
/// Defines the common interface for all model items that support hierarchy
/// </summary>
public interface IAncestor<out TDescendant> : IAncestor, IParent<TDescendant>
    where TDescendant : IChild
{
    /// <summary>
    /// Gets the set of all descendants
    /// </summary>
    new IReadOnlyArray<TDescendant> Descendants { get; }
}

/// <summary>
/// Defines a <see cref="IChild"/> element of a particular sub-type of <see cref="IParent"/>
/// </summary>
/// <typeparam name="TParent">The parent type</typeparam>
public interface IChild<TParent> : IChild, IHierarchic where TParent : class, IParent
{
    /// <summary>
    /// Gets the parent
    /// </summary>
    new TParent? Parent { get; set; }
}
