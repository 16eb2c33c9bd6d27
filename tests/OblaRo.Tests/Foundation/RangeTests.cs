/*
 * Checks inclusive time ranges and integer ranges: containment at both ends, length, shifting,
 * overlap, union and intersection, the empty range, tolerance-based equivalence and the text round
 * trip. The Seconds helper builds time ranges from seconds so each case reads as plain numbers.
 */
using OblaRo;
using Xunit;

namespace OblaRo.Tests.Foundation;

public class RangeTests
{
    private static TimeRange Seconds(double begin, double end) => new(TimeSpan.FromSeconds(begin), TimeSpan.FromSeconds(end));

    [Fact]
    public void A_time_range_holds_both_ends_and_knows_its_length()
    {
        var range = Seconds(2, 5);
        Assert.True(range.Contains(TimeSpan.FromSeconds(2)));
        Assert.True(range.Contains(TimeSpan.FromSeconds(5)));
        // Both ends are included, so 5 s is inside and a millisecond past it is not.
        Assert.False(range.Contains(TimeSpan.FromSeconds(5.001)));
        Assert.Equal(TimeSpan.FromSeconds(3), range.Duration);
        // Offset shifts both ends by the same amount, keeping the 3 s duration.
        Assert.Equal(Seconds(12, 15), range.Offset(TimeSpan.FromSeconds(10)));
    }

    /// <summary>
    /// Ranges that only touch, as 0–5 and 5–8 do at 5 s, still overlap. The second assertion checks
    /// that Overlaps agrees with a non-empty Intersect in every case.
    /// </summary>
    [Theory]
    [InlineData(0, 5, 5, 8, true)]
    [InlineData(0, 5, 6, 8, false)]
    [InlineData(2, 3, 0, 10, true)]
    public void Time_ranges_overlap_when_they_share_a_moment(double b1, double e1, double b2, double e2, bool overlap)
    {
        Assert.Equal(overlap, Seconds(b1, e1).Overlaps(Seconds(b2, e2)));
        Assert.Equal(overlap, !Seconds(b1, e1).Intersect(Seconds(b2, e2)).IsEmpty);
    }

    [Fact]
    public void Union_and_intersection_of_time_ranges()
    {
        Assert.Equal(Seconds(0, 8), Seconds(0, 5).Union(Seconds(3, 8)));
        Assert.Equal(Seconds(3, 5), Seconds(0, 5).Intersect(Seconds(3, 8)));
        // Empty leaves the other range unchanged in Union and empties Intersect. It contains no
        // moment, not even zero.
        Assert.Equal(Seconds(3, 8), TimeRange.Empty.Union(Seconds(3, 8)));
        Assert.True(TimeRange.Empty.Intersect(Seconds(3, 8)).IsEmpty);
        Assert.False(TimeRange.Empty.Contains(TimeSpan.Zero));
    }

    [Fact]
    public void A_reversed_range_is_refused()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => Seconds(5, 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => new RangeI(5, 2));
    }

    [Fact]
    public void Time_ranges_are_equivalent_within_a_millisecond()
    {
        // The default tolerance accepts a 0.5 ms difference and rejects 10 ms. The wider offset
        // tolerance passed in the last case accepts the 10 ms difference.
        Assert.True(Seconds(1, 2).IsEquivalent(Seconds(1.0005, 2)));
        Assert.False(Seconds(1, 2).IsEquivalent(Seconds(1.01, 2)));
        Assert.True(Seconds(1, 2).IsEquivalent(Seconds(1.01, 2), Tolerance.Offset(0.02f)));
    }

    [Fact]
    public void A_time_range_reads_back_from_its_text()
    {
        // Days and milliseconds are set so the text round trip covers each field of the time
        // value.
        var range = new TimeRange(new TimeSpan(1, 2, 3, 4, 500), new TimeSpan(1, 2, 3, 6));
        Assert.True(TimeRange.TryParse(range.ToString(), out var parsed));
        Assert.Equal(range, parsed);
        Assert.False(TimeRange.TryParse("00:00:05, 00:00:02", out _));
    }

    /// <summary>
    /// Length counts both ends, so 2..4 is 3 and 7..7 is 1. The count for 0..int.MaxValue would be
    /// one more than int.MaxValue, and the expected value shows it is capped there rather than
    /// overflowing.
    /// </summary>
    [Theory]
    [InlineData(2, 4, 3)]
    [InlineData(7, 7, 1)]
    [InlineData(0, int.MaxValue, int.MaxValue)]
    public void An_integer_range_counts_both_ends(int begin, int end, int length)
    {
        Assert.Equal(length, new RangeI(begin, end).Length);
        Assert.True(new RangeI(begin, end).Contains(end));
    }

    [Fact]
    public void The_empty_integer_range_holds_nothing()
    {
        Assert.Equal(0, RangeI.Empty.Length);
        Assert.False(RangeI.Empty.Contains(0));
        // Empty is not the one-element range 0..0, which has length 1 and contains 0.
        Assert.NotEqual(new RangeI(0, 0), RangeI.Empty);
    }
}
