/*
 * Defines three immutable range structs. StringRange orders its bounds with string.CompareTo.
 * Range stores a normalized float span and compares endpoints through tolerance-aware extension
 * methods. PointRangeI keeps two integer points along with their per-axis minimum and maximum.
 * StringRange and Range reject a begin that sorts after the end by passing an
 * ArgumentOutOfRangeException to Guard.Throw. Both carry a private flag, so their default value
 * reports IsEmpty while a constructed one does not.
 */
using System.Globalization;
using OblaRo.Extensions;

namespace OblaRo;

public readonly struct StringRange : IEquatable<StringRange>
{
    /// <summary>
    /// False only in the default instance, which is what Empty returns; a constructor call that
    /// gets past the order check sets it, even for a single value.
    /// </summary>
    private readonly bool _isNotEmpty;
    /// <summary>
    /// Never assigned, so it equals default(StringRange), whose Begin and End are null.
    /// </summary>
    public static StringRange Empty { get; }

    public StringRange(string beginAndEnd) : this(beginAndEnd, beginAndEnd)
    {
    }

    public StringRange(string begin, string end)
    {
        Begin = string.Empty;
        End = string.Empty;

        // string.CompareTo is culture-sensitive, so this check and Contains both follow the
        // current culture's ordering: "a" to "c" passes, while "c" to "a" is rejected.
        if (begin.CompareTo(end) > 0)
            Guard.Throw(new ArgumentOutOfRangeException(nameof(end), "End of range must fall on or after the beginning."));

        Begin = begin;
        End = end;
        _isNotEmpty = true;
    }

    public bool IsEmpty => !_isNotEmpty;
    public bool IsSingleValue => Begin == End;

    public string Begin { get; }
    public string End { get; }

    public override string ToString()
    {
        return !IsEmpty
            ? Begin + ", " + End
            : "{Empty Range}";
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Begin, End);
    }

    public override bool Equals(object? obj)
    {
        return obj is StringRange range && range.Equals(this);
    }

    /// <summary>
    /// Only the bounds are compared; the empty flag takes no part in equality or in the hash code.
    /// </summary>
    public bool Equals(StringRange other)
    {
        return Begin == other.Begin &&
               End == other.End;
    }

    public bool Contains(string value)
    {
        // Both bounds are inclusive: for "b" to "d", the values "b" and "d" are contained while
        // "a" and "e" are not.
        return Begin.CompareTo(value) <= 0 && End.CompareTo(value) >= 0;
    }

    public static bool operator ==(StringRange r1, StringRange r2)
    {
        return r1.Equals(r2);
    }

    public static bool operator !=(StringRange r1, StringRange r2)
    {
        return !r1.Equals(r2);
    }
}

/// <summary>
/// A range of >= 0.0f and &lt; 1.0f, which represents a floating point range in normalized space.
/// </summary>
public readonly struct Range : IEquivalence
{
    /// <summary>
    /// End is stored as an offset from 1.0, so the all-zero default struct reads as Begin 0 and End
    /// 1, the full normalized span.
    /// </summary>
    private const float _endOrigin = 1.0f;
    private readonly float _endOffset;
    private readonly bool _isNotEmpty;

    public static Range Empty { get; }

    public Range(float begin, float end)
    {
        if (begin > end)
            Guard.Throw(new ArgumentOutOfRangeException(nameof(end), "End of range must fall on or after the beginning."));

        Begin = begin;
        // For end 0.75 the stored offset is -0.25, and End adds it back to 1.0.
        _endOffset = end - _endOrigin;
        _isNotEmpty = true;
    }

    public bool IsEmpty => !_isNotEmpty;
    public float Begin { get; }
    public float End => _endOrigin + _endOffset;
    public float Length => End - Begin;

    public override string ToString()
    {
        return !IsEmpty
            ? Begin.ToStringInvariant() + ", " + End.ToStringInvariant()
            : "{Empty Range}";
    }

    /// <summary>
    /// Attempts to parse the string as a two value, floating point tolerance range.
    /// </summary>
    /// <param name="tolerance">The string to parse.</param>
    /// <param name="parsed">When this method returns, if the conversion succeeded, contains tolerance as its parsed representation.</param>
    /// <returns>true if the string was converted successfully; otherwise, false.</returns>
    public static bool TryParse(string tolerance, out Range parsed)
    {
        parsed = default;

        // Check the pertinent parameters.
        if (string.IsNullOrWhiteSpace(tolerance))
            return false;

        // Split the values up.
        string[] values = tolerance.Split(',');
        // Exactly one comma is accepted: "0.25, 0.75" yields a pair, while "0.5" and "0.1,0.2,0.3"
        // fail.
        if (values.Length != 2)
            return false;

        // Try to parse the first value.
        float begin;
        // Parsing uses the invariant culture, so the decimal separator is a period, and a comma
        // can't appear inside a value after the split.
        if (!float.TryParse(values[0].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out begin))
            return false;

        // Try to parse the second value.
        float end;
        if (!float.TryParse(values[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out end))
            return false;

        // Reversed values return false here instead of reaching the constructor's Guard.Throw;
        // only the order is checked, so values outside 0 to 1 still parse.
        if (begin > end)
            return false;

        // We have our range values, create the new tolerance.
        parsed = new Range(begin, end);

        return true;
    }

    public bool Overlaps(Range other)
    {
        // Endpoints are compared with the equivalence-aware extensions, so ranges that merely
        // touch, such as 0.2 to 0.4 and 0.4 to 0.6, count as overlapping.
        return other.Begin.IsLessThanOrEquivalent(End) && other.End.IsGreaterThanOrEquivalent(Begin);
    }

    public bool Contains(float value)
    {
        return Begin.IsLessThanOrEquivalent(value) && End.IsGreaterThanOrEquivalent(value);
    }

    public bool Contains(Range value)
    {
        return Begin.IsLessThanOrEquivalent(value.Begin) && End.IsGreaterThanOrEquivalent(value.End);
    }

    bool IEquivalence.IsEquivalent(object? other)
    {
        return other is Range range && IsEquivalent(range);
    }

    bool IEquivalence.IsEquivalent(object? other, Tolerance tolerance)
    {
        return other is Range range && IsEquivalent(range, tolerance);
    }

    public bool IsEquivalent(Range other)
    {
        // Both IEquivalence overloads without an explicit tolerance end here, with a fixed offset
        // tolerance of 0.001.
        return IsEquivalent(other, Tolerance.Offset(0.001f));
    }

    public bool IsEquivalent(Range other, Tolerance tolerance)
    {
        return Begin.IsEquivalent(other.Begin, tolerance) &&
               End.IsEquivalent(other.End, tolerance);
    }

    public static Range Multiply(Range r, float scalar)
    {
        // A negative scalar reverses the bounds: 0.2 to 0.4 times -1 gives -0.2 and -0.4, which
        // triggers the constructor's order check.
        return new Range(r.Begin * scalar, r.End * scalar);
    }

    public static Range Add(Range r, float scalar)
    {
        return new Range(r.Begin + scalar, r.End + scalar);
    }

    public static Range operator *(Range r1, float scalar)
    {
        return Multiply(r1, scalar);
    }

    public static Range operator +(Range r1, float scalar)
    {
        return Add(r1, scalar);
    }

    /// <summary>
    /// Adds the negated scalar, so r - 0.1 shifts both bounds down by 0.1 and leaves Length
    /// unchanged.
    /// </summary>
    public static Range operator -(Range r1, float scalar)
    {
        return Add(r1, -scalar);
    }
}

/// <summary>
/// The corners may be given in any order: Begin and End keep the points as passed, while Min and
/// Max sort each axis, so (5, 1) to (2, 3) gives MinX 2, MaxX 5, MinY 1 and MaxY 3.
/// </summary>
public readonly struct PointRangeI(int beginX, int beginY, int endX, int endY)
{
    public PointRangeI(OblaRo.Spatial.PointI begin, OblaRo.Spatial.PointI end) : this(begin.X, begin.Y, end.X, end.Y)
    {
    }

    public int MaxX { get; } = Math.Max(beginX, endX);
    public int MaxY { get; } = Math.Max(beginY, endY);
    public int MinX { get; } = Math.Min(beginX, endX);
    public int MinY { get; } = Math.Min(beginY, endY);

    public OblaRo.Spatial.PointI Begin { get; } = new(beginX, beginY);
    public OblaRo.Spatial.PointI End { get; } = new(endX, endY);
}
