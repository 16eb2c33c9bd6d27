namespace OblaRo.Extensions;

/// <summary>
/// Kinds of number a type holds, for reading stored values into fields.
/// </summary>
public static class TypeExtensions
{
    private static readonly HashSet<Type> IntTypes = new()
    {
        typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong),
    };

    private static readonly HashSet<Type> FloatTypes = new() { typeof(float), typeof(double) };

    public static bool IsIntType(this Type type) => IntTypes.Contains(type);

    public static bool IsFloatType(this Type type) => FloatTypes.Contains(type);

    /// <summary>
    /// Whole numbers, floating-point numbers and decimals.
    /// </summary>
    public static bool IsNumericType(this Type type) => type.IsIntType() || type.IsFloatType() || type == typeof(decimal);
}
