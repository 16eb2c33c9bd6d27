namespace OblaRo.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Joins the strings with the separator. Beyond maxCount strings, the rest are counted, as in
    /// "A, B and 3 more".
    /// </summary>
    public static string Join(this IEnumerable<string?> items, string separator, int maxCount = int.MaxValue)
        => Join(items, separator, separator, maxCount);

    /// <summary>
    /// Joins the strings with the separator, and the last two with lastSeparator, as in
    /// "A, B and C". Beyond maxCount strings, the rest are counted, as in "A, B and 3 more".
    /// </summary>
    public static string Join(this IEnumerable<string?> items, string separator, string lastSeparator, int maxCount = int.MaxValue)
    {
        var list = items.ToList();
        var shown = list.Take(Math.Max(maxCount, 0)).ToList();
        var rest = list.Count - shown.Count;

        if (rest > 0)
        {
            shown.Add($"{rest} more");
        }

        if (shown.Count < 2)
        {
            return shown.FirstOrDefault() ?? string.Empty;
        }

        return string.Join(separator, shown.Take(shown.Count - 1)) + lastSeparator + shown[shown.Count - 1];
    }
}
