using System.Collections.Generic;

namespace OblaRo;

/// <summary>
/// Sets backing fields of properties that raise their own change notifications. Values that are
/// <see cref="IEquivalence"/> are compared by equivalence, others by their default equality.
/// </summary>
public static class PropertyHelper
{
    /// <summary>
    /// True when <paramref name="value"/> differs from <paramref name="current"/>.
    /// </summary>
    public static bool IsChanging<T>(T current, T value)
    {
        if (current is IEquivalence equivalence && value is not null)
            return !equivalence.IsEquivalent(value);

        return !EqualityComparer<T>.Default.Equals(current, value);
    }

    /// <summary>
    /// Stores the value when it differs from the field's; true when it was stored.
    /// </summary>
    public static bool Set<T>(ref T field, T value) => Set(ref field, value, out _);

    /// <summary>
    /// Stores the value when it differs from the field's, and hands back the value the field held.
    /// </summary>
    public static bool Set<T>(ref T field, T value, out T oldValue)
    {
        oldValue = field;
        if (!IsChanging(field, value))
            return false;

        field = value;
        return true;
    }
}
