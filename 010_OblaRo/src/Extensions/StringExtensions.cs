namespace OblaRo.Extensions;

/// <summary>
/// Trimming and joining of strings.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// Removes the characters that are neither letters nor digits from both ends, so "(EX7.2)"
    /// becomes "EX7.2"; punctuation inside is kept.
    /// </summary>
    public static string TrimNonAlphanumeric(this string value)
    {
        var begin = 0;
        var end = value.Length;
        while (begin < end && !char.IsLetterOrDigit(value[begin]))
            begin++;
        while (end > begin && !char.IsLetterOrDigit(value[end - 1]))
            end--;
        return value.Substring(begin, end - begin);
    }

    /// <summary>
    /// Fills the placeholders of the format ({0}, {1}, ...) with the arguments, as
    /// <see cref="string.Format(string, object[])"/>.
    /// </summary>
    public static string Format(this string format, params object?[] args) => string.Format(format, args);

    /// <summary>
    /// Joins the values with the separator between them. Beyond maxCount values, the rest are
    /// counted, as in "A, B, 3 more".
    /// </summary>
    public static string Join(this IEnumerable<string?> values, string separator, int maxCount = int.MaxValue)
        => Join(values, separator, separator, maxCount);

    /// <summary>
    /// Joins the values with the separator, and the last two with lastSeparator, as in
    /// "A, B and C". Beyond maxCount values, the rest are counted, as in "A, B and 3 more".
    /// </summary>
    public static string Join(this IEnumerable<string?> values, string separator, string lastSeparator, int maxCount = int.MaxValue)
    {
        var list = values.ToList();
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
