/*
 * Normalizes, validates, splits and compares media IDs and dotted barcodes, and picks free IDs. A
 * barcode has up to four levels. SplitBarcode peels integer parts off the end of a '.'-split
 * string and keeps the rest as the first level, and FindBarcodes, IsValidBarcode and ReduceBarcode
 * count or slice levels through it. CleanBarcode and both validity checks share RemoveInvalid for
 * character filtering. The async GetFirstAvailableId loads taken IDs from the repository and
 * passes them to the synchronous overload, which counts up a trailing number.
 */
using System.Text.RegularExpressions;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;

namespace OblaRo;

public static partial class BarcodeHelper
{
    public static readonly string BarcodeSeparatorReplacement = "_";

    public static readonly char[] BarcodeSeparators = new[] { '.' };

    /// <summary>
    /// RemoveInvalid keeps these only until a separator has been preserved, so in a barcode they
    /// pass only in the first level, and in an ID anywhere.
    /// </summary>
    public static readonly char[] AllowedInId = new[] { '-', '_' };

    /// <summary>
    /// Matches a digit run of one or more zeros followed by a nonzero digit, at the start or after
    /// non-digits, captured as "nbr"; "0" and "00" never match.
    /// </summary>
    private static Regex NumberWithLeadingZero() => new(@"(^|\D)+(?<nbr>0+[1-9]+[0-9]*)");

    /// <summary>
    /// Pads integer groups so ordinal order follows numeric order. Each digit-led group that parses
    /// as long is widened to the larger of its length and 20 digits, then the whole is uppercased:
    /// "a12.3" gives "A", 18 zeros, "12", ".", 19 zeros, "3".
    /// </summary>
    public static string GenerateSortableId(string id)
    {
        var groups = GetAlphanumericGroupings(id).ToArray();
        const int maxDigits = 20;
        for (int i = 0; i < groups.Length; i++)
        {
            string group = groups[i];
            if (!string.IsNullOrWhiteSpace(group) &&
                char.IsDigit(group[0]) &&
                long.TryParse(group, out var num))
            {
                int digits = Math.Max(group.Length, maxDigits);
                groups[i] = num.ToString($"D{digits}");
            }
        }

        return groups.Join("").ToUpper();
    }

    /// <summary>
    /// The full 1–4 range and null or empty input return the list as is, with null becoming empty;
    /// otherwise barcodes are kept by SplitBarcode level count.
    /// </summary>
    public static IReadOnlyArray<string> FindBarcodes(IReadOnlyArray<string> barcodes, int maxLevel, int minLevel = 1)
    {
        if ((maxLevel == 4 && minLevel == 1) || barcodes == null || barcodes.Count == 0)
        {
            return barcodes ?? ReadOnlyArray<string>.Empty;
        }

        return barcodes.Where(b => SplitBarcode(b, 4, 1).Length.IsBetween(minLevel, maxLevel)).ToReadOnly();
    }

    public static BarcodePart ToBarcodePart(char part)
    {
        if (char.IsDigit(part))
        {
            return BarcodePart.Digit;
        }
        else if (BarcodeSeparators.Contains(part))
        {
            return BarcodePart.Separator;
        }
        else
        {
            return BarcodePart.Other;
        }
    }

    /// <summary>
    /// With the underscore option, an all-integer id is checked against L1 media whose barcode
    /// begins with the whole id, and any other id against its prefix before the trailing number.
    /// Without it, every root media ID is loaded. Caller-supplied disallowedIds are always kept.
    /// </summary>
    public static async Task<string> GetFirstAvailableId(string id, IRepositoryReadContext repo, bool useAppendedUnderscoreIfChanging = false, IReadOnlyList<string>? disallowedIds = null)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            id = "ID";
        }

        disallowedIds = disallowedIds ?? Array.Empty<string>();

        if (useAppendedUnderscoreIfChanging)
        {
            if (int.TryParse(id, out _))
            {
                var primaryPrefixFilter = new RecordFilterList(new MediaTypeInFilter(MediaRecord.AllMediaTypes), new L1BarcodeBeginsWithFilter(id));
                var potentialPrefixMatches = (await repo.Select<IL1Media>(new RecordRange(primaryPrefixFilter, null))).SelectToReadOnlyWhereNotNull(m => m.Id);
                disallowedIds = disallowedIds.Concat(potentialPrefixMatches).ToReadOnly();
            }
            else
            {
                var ids = await GetIdsWithMatchingPrefix(id, repo);
                disallowedIds = disallowedIds.Concat(ids).ToReadOnly();
            }
        }
        else
        {
            var items = (await repo.SelectRootMediaIdsByPrimaryKey()).Values.ToReadOnly();
            disallowedIds = disallowedIds.Concat(items).ToReadOnly();
        }

        return GetFirstAvailableId(id, disallowedIds, useAppendedUnderscoreIfChanging);
    }

    /// <summary>
    /// Returns id unchanged unless a disallowed entry equals it under BarcodeComparer.Default;
    /// otherwise it counts up from the trailing number. For example, taken "DOC12" gives "DOC13" if
    /// free, and "DOC" starts from 1, giving "DOC2".
    /// </summary>
    public static string GetFirstAvailableId(string id, IReadOnlyList<string>? disallowedIds = null, bool useAppendedUnderscoreIfChanging = false)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            id = "ID";
        }

        disallowedIds = disallowedIds ?? Array.Empty<string>();

        // Only a MediaId of level 1 passes; anything else throws ArgumentException before the
        // lookup.
        if (!MediaId.TryParse(id, out var mid))
        {
            throw new ArgumentException("Invalid ID.");
        }

        if (mid.Level != 1)
        {
            throw new ArgumentException("Must be L1Media ID.");
        }

        string originalId = id;

        // Splits off the trailing integer, or keeps id whole with 1 when there is none. All-digit
        // "12" leaves an empty prefix, so "13" comes next.
        _ = TryGetLastInteger(originalId, out id, out long numberToAppend);

        if (!disallowedIds.Any(b => BarcodeComparer.Default.Equals(b, originalId)))
        {
            // not disallowed, just exit.
            return originalId;
        }

        // A prefix not ending in '_' is replaced by the original plus '_' with counting from 0, so
        // "DOC12" yields "DOC12_1". "DOC_5" keeps its number and yields "DOC_6".
        if (useAppendedUnderscoreIfChanging && !id.EndsWith("_"))
        {
            id = originalId + "_";
            numberToAppend = 0;
        }

        string test;
        do
        {
            numberToAppend++;
            test = id + numberToAppend;
        }
        while (disallowedIds.Any(b => BarcodeComparer.Default.Equals(b, test)));

        return test;
    }

    /// <summary>
    /// Uses the text before the trailing integer, or the whole id when there is none, as a barcode
    /// prefix across all media types.
    /// </summary>
    public static async Task<IReadOnlyArray<string>> GetIdsWithMatchingPrefix(string id, IRepositoryReadContext repo)
    {
        _ = TryGetLastInteger(id, out string prefix, out _);

        var primaryPrefixFilter = new RecordFilterList(new MediaTypeInFilter(MediaRecord.AllMediaTypes), new L1BarcodeBeginsWithFilter(prefix));
        return (await repo.Select<IL1Media>(new RecordRange(primaryPrefixFilter, null))).SelectToReadOnlyWhereNotNull(m => m.Id);
    }

    /// <summary>
    /// Trimming and RemoveInvalid with '.' turned into '_' must leave the text unchanged, ignoring
    /// case, so an inner '.' comes back as '_' and fails.
    /// </summary>
    public static bool IsValidId(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        var v = RemoveInvalid(id.TrimNonAlphanumeric(), preserveBarcodeSeparators: false);

        if (!string.Equals(v, id, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The round trip keeps '.', so '-' or '_' after a separator is dropped and fails; then the
    /// level count must lie within minLevel and maxLevel inclusive.
    /// </summary>
    public static bool IsValidBarcode(string barcode, int minLevel = 1, int maxLevel = 4)
    {
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return false;
        }

        var v = RemoveInvalid(barcode.TrimNonAlphanumeric(), preserveBarcodeSeparators: true);

        if (!string.Equals(v, barcode, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var levelCount = SplitBarcode(barcode, 4, 1).Length;
        if (levelCount < minLevel || levelCount > maxLevel)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// For example, "doc.007" becomes "DOC.7"; null gives null.
    /// </summary>
    public static string? CleanBarcode(string barcode, bool preserveBarcodeSeparators = true, bool preserveCapitalization = false)
    {
        if (barcode == null)
        {
            return null;
        }

        barcode = barcode.TrimNonAlphanumeric();
        if (!preserveCapitalization)
        {
            barcode = barcode?.ToUpper();
        }

        barcode = RemoveInvalid(barcode, preserveBarcodeSeparators);
        barcode = RemoveLeadingZeros(barcode);
        return barcode;
    }

    /// <summary>
    /// Numeric comparison needs both to start with a digit and parse as long, so "9" sorts before
    /// "10"; "9a" falls back to ordinal case-insensitive comparison.
    /// </summary>
    public static int CompareAlphanumericGrouping(string x, string y)
    {
        if (!string.IsNullOrEmpty(x) &&
            !string.IsNullOrEmpty(y) &&
            char.IsDigit(x[0]) &&
            char.IsDigit(y[0]) &&
            long.TryParse(x, out long xi) &&
            long.TryParse(y, out long yi))
        {
            return Comparer<long>.Default.Compare(xi, yi);
        }

        return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Pairs the k-th digit run of x with the k-th of y and pads the shorter with leading zeros:
    /// "A7.3" and "B12.45" become "A07.03" and "B12.45". Pairing stops when either string runs out.
    /// </summary>
    public static void NormalizeLeadingZeros(ref string x, ref string y)
    {
        int xi = 0;
        int yi = 0;

        while (xi < x.Length && yi < y.Length)
        {
            while (xi < x.Length && !char.IsDigit(x[xi]))
            {
                xi++;
            }

            while (yi < y.Length && !char.IsDigit(y[yi]))
            {
                yi++;
            }

            int xiAfterLeadingZeros = 0;
            int yiAfterLeadingZeros = 0;
            while (xi + xiAfterLeadingZeros < x.Length && char.IsDigit(x[xi + xiAfterLeadingZeros]))
            {
                xiAfterLeadingZeros++;
            }

            while (yi + yiAfterLeadingZeros < y.Length && char.IsDigit(y[yi + yiAfterLeadingZeros]))
            {
                yiAfterLeadingZeros++;
            }

            int xCountToAdd = yiAfterLeadingZeros - xiAfterLeadingZeros;
            int yCountToAdd = xiAfterLeadingZeros - yiAfterLeadingZeros;
            if (xCountToAdd > 0)
            {
                x = x.Insert(xi, 0.ToString("D" + xCountToAdd.ToString()));
                xi += xCountToAdd;
            }

            if (yCountToAdd > 0)
            {
                y = y.Insert(yi, 0.ToString("D" + yCountToAdd.ToString()));
                yi += yCountToAdd;
            }

            xi += xiAfterLeadingZeros;
            yi += yiAfterLeadingZeros;
        }
    }

    /// <summary>
    /// "AB12.3C" gives "AB", "12", ".", "3", "C"; null gives no groups and whitespace-only text is
    /// one group.
    /// </summary>
    public static IReadOnlyList<string> GetAlphanumericGroupings(
        string barcode)
    {
        if (barcode == null)
        {
            return Array.Empty<string>();
        }

        if (string.IsNullOrWhiteSpace(barcode))
        {
            return new[] { barcode };
        }

        List<string> res = new();
        string letterGroup = string.Empty;
        bool insideNumber = false;
        bool insideLetter = false;

        foreach (char ch in barcode)
        {
            switch (ToBarcodePart(ch))
            {
                case BarcodePart.Digit:
                    if (insideLetter && letterGroup.Length > 0)
                    {
                        res.Add(letterGroup);
                        letterGroup = string.Empty;
                    }

                    insideLetter = false;
                    insideNumber = true;
                    letterGroup += ch;
                    break;
                case BarcodePart.Separator:
                    if (letterGroup.Length > 0)
                    {
                        res.Add(letterGroup);
                        letterGroup = string.Empty;
                    }

                    res.Add(ch.ToString());
                    insideNumber = false;
                    insideLetter = false;
                    break;
                case BarcodePart.Other:
                    if (insideNumber && letterGroup.Length > 0)
                    {
                        res.Add(letterGroup);
                        letterGroup = string.Empty;
                    }

                    insideNumber = false;
                    insideLetter = true;
                    letterGroup += ch;
                    break;
            }
        }

        if (letterGroup.Length > 0)
        {
            res.Add(letterGroup);
        }

        return res;
    }

    /// <summary>
    /// "DOC12" gives "DOC" and 12, and "12" gives "" and 12. Empty text or text ending in a
    /// non-digit returns false with the input and 1. Too many digits make long.Parse throw.
    /// </summary>
    public static bool TryGetLastInteger(string input, out string withoutLastInteger, out long lastInteger)
    {
        var chars = input.ToCharArray();
        for (int i = input.Length - 1; i >= 0; i--)
        {
            char c = chars[i];
            if (char.IsDigit(c))
            {
                if (i == 0)
                {
                    withoutLastInteger = string.Empty;
                    lastInteger = long.Parse(input);
                    return true;
                }
            }
            else
            {
                if (i == input.Length - 1)
                {
                    break;
                }

                withoutLastInteger = input.Substring(0, i + 1);
                lastInteger = long.Parse(input.Substring(i + 1));
                return true;
            }
        }

        withoutLastInteger = input;
        lastInteger = 1;
        return false;
    }

    /// <summary>
    /// Walking from the end, each integer part becomes a level ("007" becomes "7") until a
    /// non-integer part appears or three are taken; the front parts rejoin as level one.
    /// "DOC.1.A.2.3" gives "DOC.1.A", "2", "3". "X.1.2.3.4" gives "X.1", "2", "3", "4".
    /// </summary>
    public static string[] SplitBarcode(string barcode, int maxLevel = 4, int minLevel = 1)
    {
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return Array.Empty<string>();
        }

        var parts = barcode.Split(BarcodeSeparators);
        var result = new List<string>();
        bool dblRow = false;
        for (int i = parts.Length - 1; i >= 1; i--)
        {
            bool isDbl = int.TryParse(parts[i], out int iPart);
            bool levelMax = result.Count == 3;
            if (!isDbl || levelMax)
            {
                dblRow = true;
                result.Add(JoinBarcode(parts.Take(i + 1)));
                break;
            }

            result.Add(iPart.ToString());
        }

        if (!dblRow)
        {
            result.Add(parts[0]);
        }

        result.Reverse();
        return result.Skip(minLevel - 1).Take(maxLevel - minLevel + 1).ToArray();
    }

    public static string JoinBarcode(IEnumerable<string>? parts, int maxLevel = 4)
    {
        return parts != null ? string.Join(BarcodeSeparators[0].ToString(), parts.Take(maxLevel)) : string.Empty;
    }

    /// <summary>
    /// "DOC.1.2" with maxLevel 2 gives "DOC.1".
    /// </summary>
    public static string ReduceBarcode(string barcode, int maxLevel, int minLevel = 1)
    {
        return JoinBarcode(SplitBarcode(barcode, maxLevel, minLevel));
    }

    /// <summary>
    /// Each pass strips one number's zeros until none match, so "A007.0010" becomes "A7.10".
    /// </summary>
    private static string? RemoveLeadingZeros(string? str)
    {
        if (str == null)
        {
            return null;
        }

        while (true)
        {
            var match = NumberWithLeadingZero().Match(str);
            if (!match.Success)
            {
                break;
            }

            var nbr = match.Groups["nbr"];
            string numberWithoutLeadingZero = nbr.Value.TrimStart('0');
            var startStr = str.Substring(0, nbr.Index);
            var rest = str.Substring(nbr.Index + nbr.Length);
            str = startStr + numberWithoutLeadingZero + rest;
        }

        return str;
    }

    /// <summary>
    /// Letters and digits are kept and other characters dropped. A preserved separator ends the
    /// part where '-' and '_' pass; "AB-1.2-3" gives "AB-1.23" when preserving and "AB-1_2-3" when
    /// not.
    /// </summary>
    private static string? RemoveInvalid(string? str, bool preserveBarcodeSeparators)
    {
        var barcodeSeparators = BarcodeSeparators;
        string separatorReplacement = BarcodeSeparatorReplacement;
        var idChars = AllowedInId;
        string result = string.Empty;
        int idx = 1;
        if (str == null)
        {
            return null;
        }

        foreach (char c in str)
        {
            if (char.IsLetterOrDigit(c) ||
                (idx == 1 && idChars.Contains(c)))
            {
                result += c;
            }
            else if (barcodeSeparators.Contains(c))
            {
                if (!preserveBarcodeSeparators)
                {
                    result += separatorReplacement;
                }
                else
                {
                    result += c;
                    idx++;
                }
            }
        }

        return result;
    }
}
