namespace OblaRo;

/// <summary>
/// Compares objects by content within a tolerance, rather than by identity or exact equality.
/// </summary>
public interface IEquivalence
{
    bool IsEquivalent(object? other);

    bool IsEquivalent(object? other, Tolerance tolerance);
}
