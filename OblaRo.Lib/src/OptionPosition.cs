namespace OblaRo;

/// <summary>
/// Where a list of options keeps its default option, set apart from the others by a separator.
/// </summary>
public enum OptionPosition
{
    /// <summary>
    /// The default option stays where it is put.
    /// </summary>
    None = 0,

    First,

    Last
}
