using System.Globalization;
using OblaRo.Extensions;

namespace OblaRo;

/// <summary>
/// A span of media time from Begin to End, both inclusive.
/// </summary>
public readonly struct TimeRange : IEquatable<TimeRange>, IEquivalence, IRange
{
    /// <summary>
    /// Stored as "not empty" so that default(TimeRange), and therefore Empty, reads as empty.
    /// </summary>
    private readonly bool _isNotEmpty;

    public static TimeRange Empty { get; }

    public TimeRange(TimeSpan begin, TimeSpan end)
    {
        if (begin > end)
            throw new ArgumentOutOfRangeException(nameof(end), "End of range must fall on or after the beginning.");

        Begin = begin;
        End = end;
        _isNotEmpty = true;
    }

    public bool IsEmpty => !_isNotEmpty;

    public TimeSpan Begin { get; }

    public TimeSpan End { get; }

    public TimeSpan Duration => End - Begin;

    object IRange.Begin => Begin;

    object IRange.End => End;

    /// <summary>
    /// Both ends are inclusive; an empty range contains nothing.
    /// </summary>
    public bool Contains(TimeSpan value) => !IsEmpty && Begin <= value && value <= End;

    public bool Contains(TimeRange other) => !IsEmpty && !other.IsEmpty && Begin <= other.Begin && other.End <= End;

    /// <summary>
    /// Touching ends count as overlap, so [0s, 5s] overlaps [5s, 8s].
    /// </summary>
    public bool Overlaps(TimeRange other) => !IsEmpty && !other.IsEmpty && other.Begin <= End && other.End >= Begin;

    /// <summary>
    /// The part both ranges share, or Empty when they do not overlap.
    /// </summary>
    public TimeRange Intersect(TimeRange other)
    {
        if (!Overlaps(other))
            return Empty;

        return new TimeRange(Begin > other.Begin ? Begin : other.Begin, End < other.End ? End : other.End);
    }

    /// <summary>
    /// The smallest range holding both; an empty range adds nothing.
    /// </summary>
    public TimeRange Union(TimeRange other)
    {
        if (IsEmpty)
            return other;
        if (other.IsEmpty)
            return this;

        return new TimeRange(Begin < other.Begin ? Begin : other.Begin, End > other.End ? End : other.End);
    }

    /// <summary>
    /// The same range moved by <paramref name="offset"/>; an empty range stays empty.
    /// </summary>
    public TimeRange Offset(TimeSpan offset) => IsEmpty ? Empty : new TimeRange(Begin + offset, End + offset);

    public bool IsEquivalent(TimeRange other) => IsEquivalent(other, NumericExtensions.DefaultTimeTolerance);

    /// <summary>
    /// Ends are compared in seconds within the tolerance; two empty ranges are equivalent.
    /// </summary>
    public bool IsEquivalent(TimeRange other, Tolerance tolerance)
    {
        if (IsEmpty || other.IsEmpty)
            return IsEmpty == other.IsEmpty;

        return Begin.IsEquivalent(other.Begin, tolerance) && End.IsEquivalent(other.End, tolerance);
    }

    bool IEquivalence.IsEquivalent(object? other) => other is TimeRange range && IsEquivalent(range);

    bool IEquivalence.IsEquivalent(object? other, Tolerance tolerance) => other is TimeRange range && IsEquivalent(range, tolerance);

    public bool Equals(TimeRange other) => IsEmpty == other.IsEmpty && Begin == other.Begin && End == other.End;

    public override bool Equals(object? obj) => obj is TimeRange other && Equals(other);

    public override int GetHashCode() => IsEmpty ? 0 : (Begin.GetHashCode() * 397) ^ End.GetHashCode();

    public static bool operator ==(TimeRange left, TimeRange right) => left.Equals(right);

    public static bool operator !=(TimeRange left, TimeRange right) => !left.Equals(right);

    /// <summary>
    /// Written as "Begin, End" in the constant TimeSpan format, which <see cref="TryParse"/> reads back.
    /// </summary>
    public override string ToString()
    {
        return !IsEmpty
            ? Begin.ToString("c", CultureInfo.InvariantCulture) + ", " + End.ToString("c", CultureInfo.InvariantCulture)
            : "{Empty Range}";
    }

    /// <summary>
    /// Attempts to parse two comma separated time spans, begin first.
    /// </summary>
    public static bool TryParse(string? str, out TimeRange parsed)
    {
        parsed = default;
        var values = str?.Split(',');
        if (values?.Length != 2)
            return false;

        if (!TimeSpan.TryParse(values[0].Trim(), CultureInfo.InvariantCulture, out var begin) ||
            !TimeSpan.TryParse(values[1].Trim(), CultureInfo.InvariantCulture, out var end) ||
            begin > end)
            return false;

        parsed = new TimeRange(begin, end);
        return true;
    }
}
