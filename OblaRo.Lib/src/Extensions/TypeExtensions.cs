namespace OblaRo.Extensions;

/// <summary>
/// Kinds of the number types stored values convert to.
/// </summary>
public static class TypeExtensions
{
    /// <summary>
    /// True for the integer types, signed or not, from byte to long.
    /// </summary>
    public static bool IsIntType(this Type type) =>
        type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte) ||
        type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort) || type == typeof(sbyte);

    /// <summary>
    /// True for the floating point types: float, double and decimal.
    /// </summary>
    public static bool IsFloatType(this Type type) =>
        type == typeof(float) || type == typeof(double) || type == typeof(decimal);

    /// <summary>
    /// True for any integer or floating point type.
    /// </summary>
    public static bool IsNumericType(this Type type) => type.IsIntType() || type.IsFloatType();
}
