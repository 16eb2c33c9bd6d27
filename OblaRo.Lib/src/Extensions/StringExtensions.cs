using OblaRo.Collections;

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

    /// <summary>
    /// "yes" or "no", the lower-case form the case files store flags in.
    /// </summary>
    public static string ToYesNo(this bool value) => value ? "yes" : "no";

    /// <summary>
    /// As <see cref="ToYesNo(bool)"/>; null when the value is unknown.
    /// </summary>
    public static string? ToYesNo(this bool? value) => value?.ToYesNo();

    /// <summary>
    /// "yes" when set, otherwise null, so an unset flag is left out.
    /// </summary>
    public static string? ToYesNull(this bool value) => value ? ToYesNo(true) : null;

    /// <summary>
    /// Null for an empty string, otherwise the string.
    /// </summary>
    public static string? NullIfEmpty(this string? value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// Removes the given punctuation (or, with none given, any character that is neither letter nor
    /// digit) from the start, so "_(Smith" trimmed of "_(" becomes "Smith"; letters and digits are
    /// never removed.
    /// </summary>
    public static string TrimStartNonAlphanumeric(this string value, params char[] characters)
    {
        var begin = 0;
        while (begin < value.Length && !char.IsLetterOrDigit(value[begin]) &&
               (characters.Length == 0 || characters.Contains(value[begin])))
            begin++;
        return value.Substring(begin);
    }

    /// <summary>
    /// The words of a list written with spaces, commas or semicolons between them, trimmed, with
    /// the empty ones left out.
    /// </summary>
    public static IReadOnlyArray<string> SplitAndStrip(this string value)
        => value.Split(new[] { ' ', ',', ';', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToReadOnly();

    public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);

    /// <summary>
    /// True when both lists hold the same strings under the given comparison, in the same order
    /// unless <paramref name="ignoreOrder"/> is set; two missing lists are equal.
    /// </summary>
    public static bool SequenceEqual(this IEnumerable<string>? first, IEnumerable<string>? second, bool ignoreOrder, StringComparison comparison)
    {
        if (first is null || second is null)
            return first is null && second is null;

        StringComparer comparer = comparison switch
        {
            StringComparison.CurrentCulture => StringComparer.CurrentCulture,
            StringComparison.CurrentCultureIgnoreCase => StringComparer.CurrentCultureIgnoreCase,
            StringComparison.InvariantCulture => StringComparer.InvariantCulture,
            StringComparison.InvariantCultureIgnoreCase => StringComparer.InvariantCultureIgnoreCase,
            StringComparison.OrdinalIgnoreCase => StringComparer.OrdinalIgnoreCase,
            _ => StringComparer.Ordinal,
        };
        return ignoreOrder
            ? first.OrderBy(s => s, comparer).SequenceEqual(second.OrderBy(s => s, comparer), comparer)
            : first.SequenceEqual(second, comparer);
    }

    /// <summary>
    /// True when the text has letters and none of them is lower case, as "MR. SMITH:".
    /// </summary>
    public static bool IsUppercase(this string value) => value.Any(char.IsLetter) && !value.Any(char.IsLower);

    /// <summary>
    /// True when the text has letters and none of them is upper case.
    /// </summary>
    public static bool IsLowercase(this string value) => value.Any(char.IsLetter) && !value.Any(char.IsUpper);

    /// <summary>
    /// Hides all but visibleCount characters behind maskChar; position says where the hidden part
    /// lies: Begin keeps the last characters ("123456789".Mask(4, Begin) gives "*****6789", as the
    /// licence providers show keys), End keeps the first ones. Null and empty values come back as
    /// they are.
    /// </summary>
    public static string Mask(this string value, int visibleCount, StringMaskPosition position, char maskChar = '*')
    {
        if (string.IsNullOrEmpty(value))
            return value;

        var hidden = Math.Max(0, value.Length - Math.Max(0, visibleCount));
        return position == StringMaskPosition.Begin
            ? new string(maskChar, hidden) + value.Substring(hidden)
            : value.Substring(0, value.Length - hidden) + new string(maskChar, hidden);
    }

    /// <summary>
    /// Joins the values as a list, "A, B, C".
    /// </summary>
    public static string Join(this IEnumerable<string?> values) => Join(values, ", ");

    /// <summary>
    /// The values that hold more than white space.
    /// </summary>
    public static IEnumerable<string> WhereNotNullOrWhiteSpace(this IEnumerable<string?> values)
        => values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!);

    /// <summary>
    /// The text with every character that is not a digit taken out, as "12a:3" gives "123"; null
    /// stays null.
    /// </summary>
    public static string? RemoveNonDigits(this string? value) =>
        value == null ? null : new string(value.Where(char.IsDigit).ToArray());
}
