using System.Globalization;
using System.Text.RegularExpressions;

namespace OblaRo;

/// <summary>
/// A page and line of a transcript. Page-lines order by page, then line; PgLn packs both into one
/// number, page * 100 + line, so page 12 line 5 is 1205.
/// </summary>
public readonly struct PageLine : IEquatable<PageLine>, IComparable<PageLine>, IComparable
{
    /// <summary>
    /// Lines per page that PgLn can hold.
    /// </summary>
    private const int _pgLnLinesPerPage = 100;

    private static readonly Regex _pageLineRegex = new(@"^\s*(\d+)\s*[:\s]\s*(\d+)\s*$", RegexOptions.Compiled);

    /// <summary>
    /// No position: page 0, line 0; default(PageLine) is the same.
    /// </summary>
    public static PageLine Empty { get; }

    /// <summary>
    /// The lowest position, before any line of a transcript.
    /// </summary>
    public static PageLine MinValue { get; } = new(0, 0);

    public PageLine(int page, int line)
    {
        if (page < 0 || line < 0 || line >= _pgLnLinesPerPage)
            throw new ArgumentOutOfRangeException(nameof(line), "Page must not be negative and line must fall from 0 to 99.");

        Page = page;
        Line = line;
    }

    /// <summary>
    /// Unpacks a PgLn number: 1205 gives page 12, line 5.
    /// </summary>
    public PageLine(int pgLn) : this(pgLn / _pgLnLinesPerPage, pgLn % _pgLnLinesPerPage)
    {
    }

    public int Page { get; }

    public int Line { get; }

    public int PgLn => Page * _pgLnLinesPerPage + Line;

    public bool IsEmpty => Page == 0 && Line == 0;

    /// <summary>
    /// The range from this page-line to <paramref name="end"/>.
    /// </summary>
    public PageLineRange To(PageLine end) => new(this, end);

    /// <summary>
    /// Moves by <paramref name="lineCount"/> lines, forward or back, on pages of
    /// <paramref name="linesPerPage"/> lines: with 25 lines a page, 3:24 plus 3 lines is 4:2.
    /// </summary>
    public PageLine AddLines(int lineCount, int linesPerPage)
    {
        if (linesPerPage <= 0)
            throw new ArgumentOutOfRangeException(nameof(linesPerPage), "Lines per page must be positive.");

        var index = (Page - 1) * linesPerPage + (Line - 1) + lineCount;
        var page = (int)Math.Floor((double)index / linesPerPage);
        var line = index - page * linesPerPage;
        return new PageLine(page + 1, line + 1);
    }

    public int CompareTo(PageLine other) => PgLn.CompareTo(other.PgLn);

    int IComparable.CompareTo(object? obj) => obj is PageLine other ? CompareTo(other) : 1;

    public bool Equals(PageLine other) => Page == other.Page && Line == other.Line;

    public override bool Equals(object? obj) => obj is PageLine other && Equals(other);

    public override int GetHashCode() => PgLn;

    public static bool operator ==(PageLine left, PageLine right) => left.Equals(right);

    public static bool operator !=(PageLine left, PageLine right) => !left.Equals(right);

    public static bool operator <(PageLine left, PageLine right) => left.CompareTo(right) < 0;

    public static bool operator >(PageLine left, PageLine right) => left.CompareTo(right) > 0;

    public static bool operator <=(PageLine left, PageLine right) => left.CompareTo(right) <= 0;

    public static bool operator >=(PageLine left, PageLine right) => left.CompareTo(right) >= 0;

    /// <summary>
    /// Shown as "page:line" with two line digits, such as "12:05".
    /// </summary>
    public string PageLineText =>
        Page.ToString(CultureInfo.InvariantCulture) + ":" + Line.ToString("00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Page-lines are whole numbers, so equivalent page-lines are equal ones.
    /// </summary>
    public bool IsEquivalent(PageLine other) => Equals(other);

    /// <summary>
    /// Written as <see cref="PageLineText"/>, which <see cref="TryParse"/> reads back.
    /// </summary>
    public override string ToString() => PageLineText;

    /// <summary>
    /// Reads "page:line" or "page line", such as "12:05" or "12 5".
    /// </summary>
    public static bool TryParse(string? str, out PageLine value)
    {
        value = default;
        var match = str == null ? null : _pageLineRegex.Match(str);
        if (match?.Success != true)
            return false;

        return TryCreate(match.Groups[1].Value, match.Groups[2].Value, out value);
    }

    internal static bool TryCreate(string page, string line, out PageLine value)
    {
        value = default;
        if (!int.TryParse(page, NumberStyles.None, CultureInfo.InvariantCulture, out var p) ||
            !int.TryParse(line, NumberStyles.None, CultureInfo.InvariantCulture, out var l) ||
            l >= _pgLnLinesPerPage)
            return false;

        value = new PageLine(p, l);
        return true;
    }
}
