namespace OblaRo;

/// <summary>
/// Defines a generic factory method to create instances of <typeparamref name="T" />
/// </summary>
/// <typeparam name="T">The type to create</typeparam>
public interface ICanCreate<T>
{
    /// <summary>
    /// Factory method; each call is expected to yield a new instance.
    /// </summary>
    T Create();
}
