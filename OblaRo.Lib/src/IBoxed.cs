namespace OblaRo;

/// <summary>
/// Marks a specified property to indicate that it is represented as
/// a bound primitive for the associated underlying type
/// </summary>
public interface IBoxed<T> where T : struct
{
    /// <summary>
    /// The underlying value carried by the boxed primitive.
    /// </summary>
    T Value { get; }
}
