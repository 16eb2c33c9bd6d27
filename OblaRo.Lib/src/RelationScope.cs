namespace OblaRo;

/// <summary>
/// Which relations of an element of a hierarchy a search covers.
/// </summary>
[Flags]
public enum RelationScope
{
    Current = 1 << 0,
    Children = 1 << 1,
    Descendents = 1 << 2,
    Parent = 1 << 3,
    Ancestors = 1 << 4,
    Root = 1 << 5,

    /// <summary>
    /// Beyond the direct line; only valid as part of <see cref="All"/>, which searches the whole
    /// tree from its root.
    /// </summary>
    Extended = 1 << 6,

    CurrentAndDescendants = Current | Children | Descendents,

    CurrentAndAncestors = Current | Parent | Ancestors,

    All = Current | Children | Descendents | Parent | Ancestors | Root | Extended
}
