using System.Collections.Generic;
using OblaRo.Extensions;

namespace OblaRo;

/// <summary>
/// Creates <see cref="Boxed{T}"/> values.
/// </summary>
public static class Boxed
{
    /// <summary>
    /// Wraps a value in a <see cref="Boxed{T}"/>.
    /// </summary>
    public static Boxed<T> Box<T>(this T value) where T : struct => new(value);
}

/// <summary>
/// A value type carried as an object, so it can be held where a reference is needed (keyframes,
/// item view models). Two boxes are equal when their values are.
/// </summary>
public sealed class Boxed<T> : IBoxed<T>, IEquivalence where T : struct
{
    public Boxed(T value)
    {
        Value = value;
    }

    public T Value { get; }

    public bool IsEquivalent(object? other) => IsEquivalent(other, Tolerance.DefaultOffset);

    /// <summary>
    /// Numbers and values that are themselves <see cref="IEquivalence"/> compare within the
    /// tolerance; others compare by equality.
    /// </summary>
    public bool IsEquivalent(object? other, Tolerance tolerance)
    {
        if (other is not IBoxed<T> b)
            return false;

        if (Value is float f && b.Value is float g)
            return f.IsEquivalent(g, tolerance);

        if (Value is double d && b.Value is double h)
            return d.IsEquivalent(h, tolerance);

        if (Value is IEquivalence e)
            return e.IsEquivalent(b.Value, tolerance);

        return EqualityComparer<T>.Default.Equals(Value, b.Value);
    }

    public override bool Equals(object? obj) => obj is IBoxed<T> b && EqualityComparer<T>.Default.Equals(Value, b.Value);

    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString() => Value.ToString() ?? string.Empty;
}
