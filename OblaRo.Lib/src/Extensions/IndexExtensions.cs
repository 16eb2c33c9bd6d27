namespace OblaRo.Extensions;

public static class IndexExtensions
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

    /// <summary>
    /// True when each number is at least the one before it.
    /// </summary>
    public static bool IsOrdered(this IReadOnlyList<int> items)
    {
        for (var i = 1; i < items.Count; i++)
        {
            if (items[i] < items[i - 1])
                return false;
        }

        return true;
    }

    /// <summary>
    /// The text with the characters at the range's indexes (both ends included) replaced; an
    /// empty range replaces nothing.
    /// </summary>
    public static string Replace(this string text, RangeI range, string replacement) =>
        range.IsEmpty ? text : text.Substring(0, range.Begin) + replacement + text.Substring(range.End + 1);
}
