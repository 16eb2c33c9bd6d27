namespace OblaRo.Data;

/// <summary>
/// Indicates a type of supported value.</para>
/// </summary>

public enum DataValueType
{
    /// <summary>
    /// None (0) means that no value type was given.
    /// </summary>
    None = 0,
    Array = 1,
    Boolean = 2,
    Number = 3,
    Object = 4,
    String = 5,
    Bytes = 6
}
