using System.Text.RegularExpressions;

namespace OblaRo;

/// <summary>
/// A run of transcript lines from Begin to End, both inclusive.
/// </summary>
public readonly struct PageLineRange : IEquatable<PageLineRange>, IEquivalence, IRange
{
    private static readonly Regex _rangeRegex =
        new(@"^\s*(\d+)\s*[:\s]\s*(\d+)\s*(?:-|to|\s)\s*(\d+)\s*[:\s]\s*(\d+)\s*$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Stored as "not empty" so that default(PageLineRange), and therefore Empty, reads as empty.
    /// </summary>
    private readonly bool _isNotEmpty;

    public static PageLineRange Empty { get; }

    public PageLineRange(PageLine begin, PageLine end)
    {
        if (begin > end)
            throw new ArgumentOutOfRangeException(nameof(end), "End of range must fall on or after the beginning.");

        Begin = begin;
        End = end;
        _isNotEmpty = true;
    }

    /// <summary>
    /// A range from two PgLn numbers, such as 1205 to 1310.
    /// </summary>
    public PageLineRange(int beginPgLn, int endPgLn) : this(new PageLine(beginPgLn), new PageLine(endPgLn))
    {
    }

    public bool IsEmpty => !_isNotEmpty;

    public PageLine Begin { get; }

    public PageLine End { get; }

    public int BeginPage => Begin.Page;

    public int BeginLine => Begin.Line;

    public int EndPage => End.Page;

    public int EndLine => End.Line;

    public int BeginPgLn => Begin.PgLn;

    public int EndPgLn => End.PgLn;

    object IRange.Begin => Begin;

    object IRange.End => End;

    /// <summary>
    /// The count of lines held on pages of <paramref name="linesPerPage"/> lines: with 25 lines a
    /// page, 3:20 to 4:05 holds 11 lines. An empty range holds none.
    /// </summary>
    public int GetLineCount(int linesPerPage)
    {
        if (IsEmpty)
            return 0;

        return (EndPage - BeginPage) * linesPerPage + (EndLine - BeginLine) + 1;
    }

    public bool Contains(PageLine pageLine) => !IsEmpty && Begin <= pageLine && pageLine <= End;

    public bool Contains(PageLineRange other) => !IsEmpty && !other.IsEmpty && Begin <= other.Begin && other.End <= End;

    /// <summary>
    /// Ranges sharing at least one line overlap, so 3:01-3:10 overlaps 3:10-3:20.
    /// </summary>
    public bool Overlaps(PageLineRange other) => !IsEmpty && !other.IsEmpty && other.Begin <= End && other.End >= Begin;

    /// <summary>
    /// The lines both ranges share, or Empty when they do not overlap.
    /// </summary>
    public PageLineRange Intersect(PageLineRange other)
    {
        if (!Overlaps(other))
            return Empty;

        return new PageLineRange(Begin > other.Begin ? Begin : other.Begin, End < other.End ? End : other.End);
    }

    /// <summary>
    /// The smallest range holding both; an empty range adds nothing.
    /// </summary>
    public PageLineRange Union(PageLineRange other)
    {
        if (IsEmpty)
            return other;
        if (other.IsEmpty)
            return this;

        return new PageLineRange(Begin < other.Begin ? Begin : other.Begin, End > other.End ? End : other.End);
    }

    /// <summary>
    /// Page-lines are whole numbers, so equivalent ranges are equal ones.
    /// </summary>
    public bool IsEquivalent(PageLineRange other) => Equals(other);

    bool IEquivalence.IsEquivalent(object? other) => other is PageLineRange range && IsEquivalent(range);

    bool IEquivalence.IsEquivalent(object? other, Tolerance tolerance) => other is PageLineRange range && IsEquivalent(range);

    public bool Equals(PageLineRange other) => IsEmpty == other.IsEmpty && Begin == other.Begin && End == other.End;

    public override bool Equals(object? obj) => obj is PageLineRange other && Equals(other);

    public override int GetHashCode() => IsEmpty ? 0 : (BeginPgLn * 397) ^ EndPgLn;

    public static bool operator ==(PageLineRange left, PageLineRange right) => left.Equals(right);

    public static bool operator !=(PageLineRange left, PageLineRange right) => !left.Equals(right);

    /// <summary>
    /// Written as "Begin-End", such as "12:05-13:10", which <see cref="TryParse"/> reads back.
    /// </summary>
    public override string ToString() => !IsEmpty ? Begin + "-" + End : "{Empty Range}";

    /// <summary>
    /// Reads two page-lines, as written by <see cref="ToString"/> ("12:05-13:10") or typed
    /// ("12:5 to 13:10", "12 5 13 10"); the end must not come before the beginning.
    /// </summary>
    public static bool TryParse(string? str, out PageLineRange value)
    {
        value = default;
        var match = str == null ? null : _rangeRegex.Match(str);
        if (match?.Success != true)
            return false;

        if (!PageLine.TryCreate(match.Groups[1].Value, match.Groups[2].Value, out var begin) ||
            !PageLine.TryCreate(match.Groups[3].Value, match.Groups[4].Value, out var end) ||
            begin > end)
            return false;

        value = new PageLineRange(begin, end);
        return true;
    }
}
