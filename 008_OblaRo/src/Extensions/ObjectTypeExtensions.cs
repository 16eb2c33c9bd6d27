namespace OblaRo.Extensions;

public static class ObjectTypeExtensions
{
    /// <summary>
    /// True when the object is any of the given types.
    /// </summary>
    public static bool IsOfAnyType<T1, T2>(this object? value) => value is T1 || value is T2;

    public static bool IsOfAnyType<T1, T2, T3>(this object? value) => value is T1 || value is T2 || value is T3;
}
