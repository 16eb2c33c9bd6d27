/*
 * Turns an equality delegate or an ordering delegate into an equality comparer; with an ordering
 * delegate, a result of zero counts as equal.
 */
namespace OblaRo.Comparers;

/// <summary>
/// Delegates comparisons.
/// </summary>
public class DelegatedEqualityComparer<T> : IEqualityComparer<T>
{
    public DelegatedEqualityComparer(Func<T?, T?, bool> comparison)
    {
        Comparison = comparison;
    }

    public DelegatedEqualityComparer(Comparison<T?> comparison)
    {
        Comparison = (x, y) => comparison(x, y) == 0;
    }

    public bool Equals(T? x, T? y)
    {
        return Comparison(x, y);
    }

    /// <summary>
    /// Uses the object's own hash code and gives null 0, so the delegate must treat as equal only
    /// objects whose hash codes agree.
    /// </summary>
    public int GetHashCode(T? obj)
    {
        return obj?.GetHashCode() ?? 0;
    }

    public Func<T?, T?, bool> Comparison { get; }
}
