/*
 * Parsing and formatting helpers for transcripts. They split a Q/A prefix from a line, read
 * "seconds.fraction" times and pick an unused media name through a repository lookup. They also
 * split, join and abbreviate person names and recognise dates and times in free text.
 * GetDeponentNameAndDate combines the date parsing with name heuristics to read a transcript
 * title. None of the methods keeps state between calls.
 */
using System.Globalization;
using OblaRo.Data;
using OblaRo.Services;
using OblaRo.Extensions;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo;

public static class TranscriptHelper
{
    /// <summary>
    /// A prefix counts only as one of these capital letters, then one of these separators, then a
    /// space, so "Q. ", "A: " and "Q  " match but "Q.Yes" and "q: " do not.
    /// </summary>
    private static readonly char[] Prefixes = {'Q','A'};
    private static readonly char[] PrefixSeparators = {'.',':',' '};

    public static bool TryParsePrefixAndText(string? transcriptLine, out string prefix, out string textWithoutPrefix)
    {
        prefix            = string.Empty;
        textWithoutPrefix = string.Empty;

        // Null is the only input that returns false; every other line returns true, with or
        // without a prefix.
        if (transcriptLine is not { } tt) return false;

        // Figure out if a transcript line had a prefix
        var withoutLeadingWhite = tt.TrimStart();
        // Example: "  A: Yes sir" trims to "A: Yes sir", matches "A: ", and gives prefix "A" and
        // text "Yes sir".
        if (withoutLeadingWhite.Length > 2)
        {
            foreach (var p in Prefixes)
            foreach (var s in PrefixSeparators)
            {
                char[] cc = [p,s,' '];
                var   check = new string(cc);
                if (withoutLeadingWhite.StartsWith(check))
                {
                    prefix            = p.ToString();
                    textWithoutPrefix = withoutLeadingWhite[check.Length..].TrimStart();
                    return true;
                }
            }
        }

        textWithoutPrefix = withoutLeadingWhite;
        return true;
    }

    public static bool TryParseSeconds(string time, out TimeSpan t)
    {
        t = default;

        if (string.IsNullOrEmpty(time)) return false;

        // For "12.5" this gives 12 seconds; the part after the dot is read as a decimal fraction
        // of a second and passed as milliseconds.
        var parts = time.Split('.') ?? [];

        if (parts.Length == 0)
        {
            return false;
        }

        if (!int.TryParse(parts[0], out var seconds))
        {
            return false;
        }

        var microseconds = 0;

        // The fraction is padded or cut to three digits and used as milliseconds: "12.5" gives 500
        // ms, "12.05" gives 50 ms, "12.1234" gives 123 ms. A fraction that won't parse is ignored
        // and does not fail the call.
        if (parts.Length > 1
            && !int.TryParse(parts[1].PadRight(3, '0')[..3], out microseconds))
        {
            microseconds = 0;
        }

        t = new TimeSpan(0, 0, 0, seconds, microseconds);

        return true;
    }

    /// <summary>
    /// Returns name itself when no matched record has that name, ignoring case; otherwise it
    /// appends a space and the next integer until the result is unused.
    /// </summary>
    public static async Task<string> GetFirstAvailableName(string name, IRepositoryReadContext repo)
    {
        var searchName    = name;
        var appendInteger = 1;

        // A trailing number split off by BarcodeHelper.TryGetLastInteger becomes the starting
        // counter, and the remaining part becomes both the search term and the base for new
        // candidates.
        if (BarcodeHelper.TryGetLastInteger(name, out var namePart, out var number))
        {
            searchName    = namePart;
            appendInteger = (int) number;
        }


        var opts = new FindMediaOptions()
        {
            PartialMatches = new RecordList<IMediaRecord>()
        };

        await repo.FindByName(searchName, opts);

        var matches = opts.ExactMatches.Concat(opts.PartialMatches);

        // Trace: name "Smith" with records "Smith" and "Smith 2" gives counter 2 and "Smith 2",
        // which is still taken, then counter 3 and "Smith 3", which is returned.
        while (matches.Any(r => name.Equals(r.Name, StringComparison.OrdinalIgnoreCase)))
        {
            appendInteger++;
            name = searchName + " " + appendInteger;
        }

        return name;
    }

    /// <summary>
    /// Builds uppercase initials with the last name first. For example, "John Smith" with afterEach
    /// "." gives "S.J.". A name with no first part, such as "Smith", gets two letters of the last
    /// name, giving "SM". Characters other than letters and digits are skipped before an initial is
    /// taken.
    /// </summary>
    public static string GetLastFirstInitials(string name, string afterEach = null, bool isLastNameFirst = false)
    {
        var parts = SplitToFirstLastName(name, isLastNameFirst);
        afterEach ??= string.Empty;

        var firstInitial = new string(parts[0].Where(c => char.IsLetterOrDigit(c)).ToArray());
        if(firstInitial.Length > 0) firstInitial = firstInitial.Substring(0, 1) + afterEach;

        var lastInitial  = new string(parts[1].Where(c => char.IsLetterOrDigit(c)).ToArray());

        if (lastInitial.Length > 0)
        {
            var n = firstInitial.Length == 0 ? 2 : 1;
            lastInitial = lastInitial.Substring(0, Math.Min(n, lastInitial.Length)) + afterEach;
        }

        return (lastInitial + firstInitial).ToUpper();
    }

    public static string GetFirstInitialLastName(string name, bool isLastNameFirst = false)
    {
        var parts = SplitToFirstLastName(name, isLastNameFirst);

        var initial = parts[0].Trim(',',' ');

        if (initial.Length > 0)
        {
            initial = initial.Substring(0, 1);
        }

        return (initial + " " + parts[1]).Trim(' ');
    }

    /// <summary>
    /// Always returns two elements, first name then last name. Null or blank input gives two empty
    /// strings, and a single word is taken as the last name.
    /// </summary>
    public static string[] SplitToFirstLastName(string name, bool isLastNameFirst = false)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return [string.Empty, string.Empty];
        }

        string first;
        string last;

        if (isLastNameFirst)
        {
            // "Smith, John" gives first "John" and last "Smith"; any further commas stay inside
            // the first-name part, which rejoins every segment after the first.
            var parts = name.Split(',');
            if (parts.Length == 1)
            {
                return [string.Empty, parts[0].Trim([' ', ','])];
            }

            first = string.Join(",", parts.Skip(1)).Trim([' ', ',']);
            last  = parts[0].Trim([',', ' ']);

            return [first, last];
        }
        else
        {
            var parts = name.Split(' ');
            if (parts.Length == 1)
            {
                return [string.Empty, parts[0].Trim([' ', ','])];
            }

            // Leading words are rejoined with spaces, so "Mary Ann Smith" gives first "Mary Ann".
            first = string.Join(" ", parts.Take(parts.Length - 1)).Trim([' ', ',']);
            last  = parts.Last().Trim([',', ' ']);

            return [first, last];
        }
    }

    /// <summary>
    /// Each part and the result are trimmed of commas and spaces, so a missing part leaves no stray
    /// separator: (null, "Smith", true) gives "Smith".
    /// </summary>
    public static string JoinName(string firstName, string lastName, bool lastBeforeFirst = false)
    {
        if (lastBeforeFirst)
            return $"{lastName?.Trim([',',' '])}, {firstName?.Trim([',',' '])}".Trim([',',' ']);
        else
            return $"{firstName?.Trim([',',' '])} {lastName?.Trim([',',' '])}".Trim([',',' ']);
    }

    public static bool TryParseTranscriptDate(string str, out DateTime date)
        => TryParseTranscriptDate(str, out date, out _, out _);

    public static bool TryParseTranscriptDate(string str, out DateTime date, out bool hasTime, out bool hasDate)
    {
        date = DateTime.MinValue;

        hasTime = false;
        hasDate = false;

        if (str == null) return false;

        // A trailing "a" or "p" is extended to "am" or "pm" in the same case so the tt designator
        // can match; "Jan 85 3p" becomes "Jan 85 3pm" and fits "MMM yy htt".
        if (str.EndsWith("a", StringComparison.Ordinal) || str.EndsWith("p", StringComparison.Ordinal))
        {
            str += "m";
        }
        else if (str.EndsWith("A", StringComparison.Ordinal) || str.EndsWith("P", StringComparison.Ordinal))
        {
            str += "M";
        }

        var dateFormatsWithDays = new string[]
        {
            "yyyyMMdd", // 19850106
            "yyyy-MM-dd", // 1985-01-06
            "yyyy/MM/dd", // 1985/01/06
            "yyyy.MM.dd", // 1985.01.06
            "yy-MM-dd", // 85-01-06
            "yy/MM/dd", // 85/01/06
            "yy.MM.dd", // 85.01.06
            "yyyy-M-d", // 1985-1-6
            "yyyy/M/d", // 1985/1/6
            "yyyy.M.d", // 1985.1.6
            "yy-M-d", // 85-1-6
            "yy/M/d", // 85/1/6
            "yy.M.d", // 85.1.6
            "MMddyyyy", // 01061985
            "MM-dd-yyyy", // 01-06-1985
            "MM/dd/yyyy", // 01/06/1985
            "MM.dd.yyyy", // 01.06.1985
            "MM-dd-yy", // 01-06-85
            "MM/dd/yy", // 01/06/85
            "MM.dd.yy", // 01.06.85
            "M-d-yyyy", // 1-6-1985
            "M/d/yyyy", // 1/6/1985
            "M.d.yyyy", // 1.6.1985
            "M-d-yy", // 1-6-85
            "M/d/yy", // 1/6/85
            "M.d.yy", // 1.6.85
            "MM/yyyy htt", // 01/1985 3pm
            "MM/yyyy h tt", // 01/1985 3 pm
            "MM/yy htt", // 01/85 3pm
            "MM/yy h tt", // 01/85 3 pm
            "M/yyyy htt", // 1/1985 3pm
            "M/yyyy h tt", // 1/1985 3 pm
            "M/yy htt", // 1/85 3pm
            "M/yy h tt", // 1/85 3 pm
            "MMM yyyy htt", // Jan 1985 3pm
            "MMM yyyy h tt", // Jan 1985 3 pm
            "MMM yy htt", // Jan 85 3pm
            "MMM yy h tt", // Jan 85 3 pm
        };

        if (DateTime.TryParseExact(str, dateFormatsWithDays, CultureInfo.InvariantCulture, DateTimeStyles.None,
                out var dt)
            && dt.Year >= 2)
        {
            date = dt;
        }
        else if (DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt2)
                 && dt2.Year >= 2)
        {
            date = dt2;
        }
        else
        {
            date = DateTime.MinValue;
            return false;
        }

        hasTime = date.HasTime();
        // A time alone still gets a date from the general parse, so IsTimeOnly clears hasDate; the
        // value is then moved to 0001-01-01 with hour, minute and second kept and milliseconds
        // dropped.
        hasDate = date.HasDate() && IsTimeOnly(str) is false;

        if (!hasDate)
        {
            date = new DateTime(1, 1, 1, date.Hour, date.Minute, date.Second);
        }

        return true;
    }

    /// <summary>
    /// Heuristic that is true for short strings holding a single clock time, for example "3pm", "11
    /// am", "15:30" or "3:00 pm".
    /// </summary>
    private static bool IsTimeOnly(string dateTime)
    {
        dateTime = dateTime.ToLower();
        var hasColon = dateTime.Contains(':');
        // Strings of three to five characters with no colon, a leading digit and an am/pm ending
        // are rewritten as "h:00 am", so "3pm" becomes "3:00 pm"; a non-numeric hour returns
        // false.
        if (dateTime.Length is >= 3 and <= 5 && hasColon is false && char.IsDigit(dateTime[0]))
        {
            if (dateTime.EndsWith("am"))
            {
                var ampm      = dateTime[^2..];
                var withoutAm = dateTime[..^2].Trim(' ', '-', '_');
                if (int.TryParse(withoutAm, out var hour) is false)
                {
                    return false;
                }
                dateTime = withoutAm + ":00 " + ampm;
            }
            else if (dateTime.EndsWith("pm"))
            {
                var ampm      = dateTime[^2..];
                var withoutPm = dateTime[..^2].Trim(' ', '-', '_');
                if (int.TryParse(withoutPm, out var hour) is false)
                {
                    return false;
                }
                dateTime = withoutPm + ":00 " + ampm;
            }
        }

        // A string longer than nine characters, or one with no colon, is not time-only, so "1/6/85
        // 3:00" (11 characters) counts as carrying a date.
        if ((dateTime.Length <= 9) is false || dateTime.Contains(':') is false)
        {
            return false;
        }

        var parts = dateTime.Split(' ');

        if (parts.Length == 1)
        {
            return true;
        }

        var partsWithTime = 0;

        foreach (var part in parts)
        {
            if (part.Contains(':'))
            {
                if (part.Any(c => char.IsDigit(c)))
                {
                    partsWithTime++;
                }
            }
        }

        return partsWithTime == 1;
    }

    public static void GetDeponentNameAndDate(string transcriptName, out
        string                                                 firstName, out string                 lastName,
        out                                                    string          nonDepoName, out DateTime date)
    {
        firstName   = string.Empty;
        lastName    = string.Empty;
        nonDepoName = transcriptName;
        date        = default;

        var trim = new[]{' ',')','(','[',']','-'};

        if (string.IsNullOrWhiteSpace(transcriptName))
        {
            return;
        }

        var delimeters = new[]{',',' '};
        var names      = new List<string>();
        var dates      = new List<DateTime>();
        var exceptions = new[]{"Dep", "Tr", "of"};
        string dateWithTime = null;
        foreach (var part in transcriptName.Split(delimeters))
        {
            // Empty parts from adjacent delimiters fail the date parse and are skipped by the
            // length check. If several tokens are dates, date keeps the first while dateWithTime
            // holds the last, and only that one is removed from nonDepoName.
            if (TranscriptHelper.TryParseTranscriptDate(part, out var date1))
            {
                dates.Add(date1);
                dateWithTime = part;
            }
            else if (part.Length > 0
                     && part.Any(p => char.IsDigit(p)) is false
                     && exceptions.Contains(part.Trim('.'), StringComparer.OrdinalIgnoreCase) is false)
            {
                names.Add(part);
            }
        }

        date = dates.FirstOrDefault();

        if (dateWithTime != null)
        {
            nonDepoName = transcriptName.Replace(dateWithTime, "").Trim(trim);
        }

        var mostLikelyNames = names.OrderByDescending(n => n.Trim('.').Length).Take(2).ToArray();

        var rough1 = mostLikelyNames.FirstOrDefault();
        var rough2 = mostLikelyNames.Skip(1).FirstOrDefault();

        if (rough1 != null && rough2 != null)
        {
            var i1         = transcriptName.IndexOf(rough1);
            var i2         = transcriptName.IndexOf(rough2);

            // The comma sets the order. With a comma between the two words, the earlier one is the
            // last name; otherwise the later one is. Trace for "Smith, John Dep 1-6-85": i1 is 0,
            // i2 is 7 and the comma is at 5. first1 and commaBetter are both true, so lastName is
            // "Smith".
            if (i1 >= 0 && i2 >= 0 && i1 != i2)
            {
                var comma       = transcriptName.IndexOf(',');
                var first1      = i1 < i2;
                var commaBetter = comma > Math.Min(i1, i2) && comma < Math.Max(i1, i2);

                if (first1 != commaBetter)
                {
                    firstName = rough1.Trim(trim);
                    lastName  = rough2.Trim(trim);
                    return;
                }
                else
                {
                    lastName  = rough1.Trim(trim);
                    firstName = rough2.Trim(trim);
                    return;
                }
            }
        }

        // Fallback when there are fewer than two candidates, or both are found at the same index:
        // the first candidate becomes the last name and the second, if any, the first name.
        lastName  = names.FirstOrDefault()?.Trim(trim) ?? string.Empty;
        firstName = names.Skip(1).FirstOrDefault()?.Trim(trim) ?? string.Empty;
    }
}
