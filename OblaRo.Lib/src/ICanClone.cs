namespace OblaRo;

/// <summary>
/// Defines a method to clone an object
/// </summary>
public interface ICanClone
{
    /// <summary>
    /// Create a clone of this object
    /// </summary>
    /// <param name="deepCopy">If true, a deep copy is made</param>
    /// <returns>The cloned item</returns>
    object Clone(bool deepCopy = false);
}
