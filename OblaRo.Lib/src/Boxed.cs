namespace OblaRo;

/// <summary>
/// Boxes values as <see cref="IBoxed{T}"/>, so a value type can serve where a class is needed.
/// </summary>
public static class Boxed
{
    public static IBoxed<T> Box<T>(this T value) where T : struct => new BoxedValue<T>(value);

    /// <summary>
    /// Boxes are equal when their values are.
    /// </summary>
    private sealed class BoxedValue<T>(T value) : IBoxed<T>, IEquatable<IBoxed<T>> where T : struct
    {
        public T Value { get; } = value;

        public bool Equals(IBoxed<T>? other) => other is not null && EqualityComparer<T>.Default.Equals(Value, other.Value);

        public override bool Equals(object? obj) => obj is IBoxed<T> other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString() ?? string.Empty;
    }
}
