namespace OblaRo.Extensions;

public static class RangeIExtensions
{
    /// <summary>
    /// The index range from begin to end, both inclusive.
    /// </summary>
    public static RangeI To(this int begin, int end) => new(begin, end);

    /// <summary>
    /// The items at the indexes of the range; none for an empty range.
    /// </summary>
    public static IEnumerable<T> TakeRange<T>(this IEnumerable<T> items, RangeI range) =>
        range.IsEmpty ? [] : items.Skip(range.Begin).Take(range.Length);
}
