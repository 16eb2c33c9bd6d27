namespace OblaRo.Comparers;

/// <summary>
/// Equality by <see cref="IEquivalence.IsEquivalent(object, Tolerance)"/>. Items that are not
/// <see cref="IEquivalence"/> fall back to their own Equals.
/// </summary>
public class EquivalenceComparer<T> : IEqualityComparer<T>
{
    public static EquivalenceComparer<T> Default { get; } = new(Tolerance.DefaultOffset);

    public EquivalenceComparer(Tolerance tolerance)
    {
        Tolerance = tolerance;
    }

    public Tolerance Tolerance { get; }

    public bool Equals(T? x, T? y)
    {
        if (ReferenceEquals(x, y))
            return true;

        if (x is null || y is null)
            return false;

        return x is IEquivalence equivalence
            ? equivalence.IsEquivalent(y, Tolerance)
            : EqualityComparer<T>.Default.Equals(x, y);
    }

    /// <summary>
    /// Equivalent items need not be equal, so only the type takes part in the hash.
    /// </summary>
    public int GetHashCode(T obj)
    {
        if (obj is null)
            return 0;

        return obj is IEquivalence ? obj.GetType().GetHashCode() : EqualityComparer<T>.Default.GetHashCode(obj);
    }
}
