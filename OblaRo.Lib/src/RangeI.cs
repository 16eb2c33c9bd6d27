namespace OblaRo;

/// <summary>
/// An inclusive range of integers, such as indexes or row numbers: (2, 4) holds 2, 3 and 4.
/// </summary>
public readonly struct RangeI : IEquatable<RangeI>, IRange
{
    /// <summary>
    /// Stored as "not empty" so that default(RangeI), and therefore Empty, reads as empty with a
    /// length of zero.
    /// </summary>
    private readonly bool _isNotEmpty;

    public static RangeI Empty { get; }

    public RangeI(int begin, int end)
    {
        if (begin > end)
            throw new ArgumentOutOfRangeException(nameof(end), "End of range must fall on or after the beginning.");

        Begin = begin;
        End = end;
        _isNotEmpty = true;
    }

    public bool IsEmpty => !_isNotEmpty;

    public int Begin { get; }

    public int End { get; }

    /// <summary>
    /// The count of values held; it stops at int.MaxValue, so (0, int.MaxValue) reads as unbounded
    /// rather than overflowing.
    /// </summary>
    public int Length => IsEmpty ? 0 : (int)Math.Min(int.MaxValue, (long)End - Begin + 1);

    object IRange.Begin => Begin;

    object IRange.End => End;

    public bool Contains(int value) => !IsEmpty && Begin <= value && value <= End;

    public bool Equals(RangeI other) => IsEmpty == other.IsEmpty && Begin == other.Begin && End == other.End;

    public override bool Equals(object? obj) => obj is RangeI other && Equals(other);

    public override int GetHashCode() => IsEmpty ? 0 : (Begin * 397) ^ End;

    public static bool operator ==(RangeI left, RangeI right) => left.Equals(right);

    public static bool operator !=(RangeI left, RangeI right) => !left.Equals(right);

    public override string ToString() => !IsEmpty ? Begin + ", " + End : "{Empty Range}";
}
