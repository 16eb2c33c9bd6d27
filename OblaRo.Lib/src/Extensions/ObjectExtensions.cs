using System.Runtime.CompilerServices;

namespace OblaRo.Extensions;

public static class ObjectExtensions
{
    /// <summary>
    /// A short description for logs and debugging: the type name and the object's hash, with the
    /// given details after it.
    /// </summary>
    public static string ToDiagnostic(this object? obj, params object?[] details)
    {
        if (obj is null)
        {
            return "null";
        }

        var text = $"{obj.GetType().Name}#{RuntimeHelpers.GetHashCode(obj):X8}";
        return details.Length == 0 ? text : $"{text} ({string.Join(", ", details.Select(d => d?.ToString() ?? "null"))})";
    }

    /// <summary>
    /// Throws when the value is null; returns it otherwise.
    /// </summary>
    public static T IsNotNull<T>(this T? value, string? name = null)
    {
        if (value is null)
        {
            throw new ArgumentNullException(name);
        }

        return value;
    }

    /// <summary>
    /// For values that cannot be null where they are used (an event's sender, say): throws
    /// InvalidOperationException when the value is null, and returns it otherwise.
    /// </summary>
    public static T AssertNonNull<T>(this T? value, [CallerArgumentExpression(nameof(value))] string? expression = null)
        where T : class
    {
        return value ?? throw new InvalidOperationException($"'{expression}' was expected to be non-null.");
    }

    /// <summary>
    /// True when the value equals any of the given values.
    /// </summary>
    public static bool EqualsAny<T>(this T value, params T[] values)
    {
        return values.Contains(value);
    }

    /// <summary>
    /// True when the object is of either type.
    /// </summary>
    public static bool IsOfAnyType<T1, T2>(this object? obj) => obj is T1 || obj is T2;

    /// <summary>
    /// True when the object is of any of the three types.
    /// </summary>
    public static bool IsOfAnyType<T1, T2, T3>(this object? obj) => obj is T1 || obj is T2 || obj is T3;

    /// <summary>
    /// True when the object is of any of the four types.
    /// </summary>
    public static bool IsOfAnyType<T1, T2, T3, T4>(this object? obj) => obj is T1 || obj is T2 || obj is T3 || obj is T4;

    /// <summary>
    /// Runs the action on the value, for use after a null-conditional operator.
    /// </summary>
    public static void Apply<T>(this T value, Action<T> action) => action(value);

    /// <summary>
    /// True when there is a value.
    /// </summary>
    public static bool NotNull(this object? value) => value is not null;

    /// <summary>
    /// Runs the action on the value and returns the value, so settings can be chained on a new
    /// object.
    /// </summary>
    public static T Assign<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
