
/*
 * An inclusive span between two DatabaseIds, bounded by DatabaseId.CompareTo order, used to
 * describe runs of consecutive ids.
 */
namespace OblaRo.Models;

public readonly struct DatabaseIdRange
    : IEquatable<DatabaseIdRange>
{
    public static DatabaseIdRange Empty { get; }

    /// <summary>
    /// Only the default value is empty; any constructed range is not, even one over empty ids.
    /// </summary>
    public bool IsEmpty => !_isNotEmpty;
    public bool IsSingleValue => Begin == End;

    public DatabaseId Begin { get; }
    public DatabaseId End { get; }

    readonly bool _isNotEmpty;

    public DatabaseIdRange(DatabaseId beginAndEnd)
        : this(beginAndEnd, beginAndEnd) { }

    public DatabaseIdRange(DatabaseId begin, DatabaseId end)
    {
        Begin = DatabaseId.Empty;
        End = DatabaseId.Empty;

        // A begin that orders after end is passed to Guard.Throw as an
        // ArgumentOutOfRangeException.
        if (begin.CompareTo(end) > 0)
        {
            Guard.Throw(new ArgumentOutOfRangeException(nameof(end),
                "End of range must fall on or after the beginning."));
        }

        Begin = begin;
        End = end;
        _isNotEmpty = true;
    }

    public override string ToString() => IsEmpty is false
        ? $"{Begin}, {End}" : "{Empty Range}";
    public override int GetHashCode() => HashCode.Combine(Begin, End);
    public override bool Equals(object? obj) =>
        obj is DatabaseIdRange range && range.Equals(this);
    /// <summary>
    /// Compares the endpoints only.
    /// </summary>
    public bool Equals(DatabaseIdRange other) =>
        Begin == other.Begin && End == other.End;
    /// <summary>
    /// Uses path ordering, so 3.1 to 3.3 also contains 3.1.5, which sorts between 3.1 and 3.2.
    /// </summary>
    public bool Contains(DatabaseId value) =>
        Begin.CompareTo(value) <= 0 && End.CompareTo(value) >= 0;
    public static bool operator ==(DatabaseIdRange r1, DatabaseIdRange r2) =>
        r1.Equals(r2);
    public static bool operator !=(DatabaseIdRange r1, DatabaseIdRange r2) =>
        !r1.Equals(r2);
}
