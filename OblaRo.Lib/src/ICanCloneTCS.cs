namespace OblaRo;

/// <summary>
/// Defines a method to clone a type
/// </summary>
/// <typeparam name="T">The clone type</typeparam>
public interface ICanClone<out T> : ICanClone
{
    /// <summary>
    /// Create a clone of this object
    /// </summary>
    /// <param name="deepCopy">If true, a deep copy is made</param>
    /// <returns>The cloned item</returns>
    new T Clone(bool deepCopy = false);
}

/// <summary>
/// Define a generic method to clone a type
/// </summary>
/// <typeparam name="T">The clone type</typeparam>
public interface ICanCloneAsync<T>
{
    /// <summary>
    /// Create a clone of this object
    /// </summary>
    /// <param name="deepCopy">If true, a deep copy is made</param>
    /// <returns>The cloned item</returns>
    Task<T> Clone(bool deepCopy = false);
}

/// <summary>
/// Defines a simple method to copy to a destination
/// </summary>
/// <typeparam name="T">Thea type that can be copied to</typeparam>
public interface ICanCopyTo<in T>
{
    /// <summary>
    /// Copies state into an existing destination rather than creating a new object.
    /// </summary>
    void CopyTo(T destination, bool deepCopy = false);
}
