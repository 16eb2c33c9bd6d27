namespace OblaRo;

/// <summary>
/// Indicates the relative position in the UI that an <see cref="IDragDropInfo" /> has been dropped
/// </summary>
[Flags]
public enum DropPosition
{
    /// <summary>
    /// Flags; positions can be combined with bitwise OR, and None is the empty set.
    /// </summary>
    None = 0,
    BeforeItem = 1,
    AfterItem = 1 << 1,
    OnItem = 1 << 2
}
