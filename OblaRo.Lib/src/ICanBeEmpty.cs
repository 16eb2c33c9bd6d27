namespace OblaRo;

/// <summary>
/// Defines whether an object is empty
/// </summary>
public interface ICanBeEmpty
{
    /// <summary>
    /// True when the object holds no content.
    /// </summary>
    bool IsEmpty { get; }
}
