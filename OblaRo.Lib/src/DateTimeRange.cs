using System.Globalization;

namespace OblaRo;

/// <summary>
/// A span of calendar time from Begin to End, both inclusive. The default value is not valid; a
/// range of one moment is valid and empty.
/// </summary>
public readonly struct DateTimeRange : IEquatable<DateTimeRange>
{
    /// <summary>
    /// Stored as "is set" so that default(DateTimeRange), and therefore Empty, reads as not valid.
    /// </summary>
    private readonly bool _isSet;

    public static DateTimeRange Empty { get; }

    public DateTimeRange(DateTime moment) : this(moment, moment) { }

    public DateTimeRange(DateTime begin, DateTime end)
    {
        if (begin > end)
            Guard.Throw(new ArgumentOutOfRangeException(nameof(end), "End of range must fall on or after the beginning."));

        Begin = begin;
        End = end;
        _isSet = true;
    }

    public DateTime Begin { get; }

    public DateTime End { get; }

    public TimeSpan Duration => End - Begin;

    /// <summary>
    /// Gets a value indicating whether the range has been set.
    /// </summary>
    public bool IsValid => _isSet;

    /// <summary>
    /// Gets a value indicating whether the range spans no time.
    /// </summary>
    public bool IsEmpty => Begin == End;

    public bool Equals(DateTimeRange other) => _isSet == other._isSet && Begin == other.Begin && End == other.End;

    public override bool Equals(object? obj) => obj is DateTimeRange other && Equals(other);

    public override int GetHashCode() => _isSet ? Begin.GetHashCode() ^ End.GetHashCode() : 0;

    public static bool operator ==(DateTimeRange left, DateTimeRange right) => left.Equals(right);

    public static bool operator !=(DateTimeRange left, DateTimeRange right) => !left.Equals(right);

    /// <summary>
    /// Reads the text written by DataValue.Serialize: two ISO 8601 times separated by a comma.
    /// </summary>
    public static bool TryParse(string? text, out DateTimeRange value)
    {
        value = Empty;
        var parts = text?.Split(',');
        if (parts is not { Length: 2 })
            return false;

        if (!DateTime.TryParse(parts[0].Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var begin)
            || !DateTime.TryParse(parts[1].Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var end)
            || begin > end)
            return false;

        value = new DateTimeRange(begin, end);
        return true;
    }

    public override string ToString() => IsValid ? $"{Begin:o}, {End:o}" : "{Empty Range}";
}
