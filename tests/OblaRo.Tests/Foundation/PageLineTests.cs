/*
 * Checks the page-and-line position and its inclusive range. A position packs into one number,
 * page times 100 plus line, so 1205 is 12:05. The tests cover ordering, moving across pages of a
 * given length, counting lines, contains/overlap/union/intersect, and parsing. Every value is
 * built directly, so no test shares state or depends on call order.
 */
using OblaRo;
using Xunit;

namespace OblaRo.Tests.Foundation;

public class PageLineTests
{
    [Fact]
    public void PgLn_packs_page_and_line()
    {
        var pageLine = new PageLine(1205);
        Assert.Equal(12, pageLine.Page);
        Assert.Equal(5, pageLine.Line);
        Assert.Equal(78109, new PageLine(781, 9).PgLn);
        Assert.Equal("12:05", pageLine.ToString());
    }

    [Fact]
    public void Page_lines_order_by_page_then_line()
    {
        Assert.True(new PageLine(3, 24) < new PageLine(4, 1));
        Assert.True(new PageLine(4, 2) > new PageLine(4, 1));
        Assert.True(PageLine.MinValue <= new PageLine(1, 1));
    }

    [Theory]
    [InlineData(3, 24, 3, 25, 4, 2)]
    [InlineData(4, 2, -3, 25, 3, 24)]
    [InlineData(1, 1, 25, 25, 2, 1)]
    [InlineData(2, 1, -1, 25, 1, 25)]
    public void Adding_lines_moves_across_pages(int page, int line, int count, int linesPerPage, int expectedPage, int expectedLine)
    {
        Assert.Equal(new PageLine(expectedPage, expectedLine), new PageLine(page, line).AddLines(count, linesPerPage));
    }

    [Theory]
    [InlineData(3, 20, 4, 5, 25, 11)]
    [InlineData(3, 20, 3, 20, 25, 1)]
    [InlineData(1, 1, 2, 25, 25, 50)]
    public void A_range_counts_its_lines(int bp, int bl, int ep, int el, int linesPerPage, int count)
    {
        Assert.Equal(count, new PageLineRange(new PageLine(bp, bl), new PageLine(ep, el)).GetLineCount(linesPerPage));
        Assert.Equal(0, PageLineRange.Empty.GetLineCount(linesPerPage));
    }

    [Fact]
    public void Ranges_contain_overlap_join_and_meet()
    {
        // Ranges here are given as packed numbers, 301 to 310 being 3:1 through 3:10. Both ends
        // are included, so a and b share 3:10, and that single line is their intersection.
        var a = new PageLineRange(301, 310);
        var b = new PageLineRange(310, 320);
        Assert.True(a.Contains(new PageLine(3, 10)));
        Assert.False(a.Contains(new PageLine(3, 11)));
        Assert.True(a.Overlaps(b));
        Assert.Equal(new PageLineRange(301, 320), a.Union(b));
        Assert.Equal(new PageLineRange(310, 310), a.Intersect(b));
        // The empty range leaves the other side unchanged in Union, and disjoint ranges intersect
        // to empty.
        Assert.Equal(a, PageLineRange.Empty.Union(a));
        Assert.True(a.Intersect(new PageLineRange(401, 402)).IsEmpty);
    }

    /// <summary>
    /// Colon with dash, a single-digit line with "to", and bare space-separated numbers all read as
    /// the same range. The text written by ToString must read back to an equal value.
    /// </summary>
    [Theory]
    [InlineData("12:05-13:10")]
    [InlineData("12:5 to 13:10")]
    [InlineData("12 5 13 10")]
    public void A_range_reads_from_written_and_typed_forms(string text)
    {
        Assert.True(PageLineRange.TryParse(text, out var range));
        Assert.Equal(new PageLineRange(1205, 1310), range);
        Assert.True(PageLineRange.TryParse(range.ToString(), out var again));
        Assert.Equal(range, again);
    }

    /// <summary>
    /// A begin after its end, a three-digit line and surrounding brackets each make TryParse fail.
    /// </summary>
    [Theory]
    [InlineData("13:10-12:05")]
    [InlineData("12:100-13:10")]
    [InlineData("[12:05-13:10]")]
    public void Reversed_or_malformed_ranges_are_not_read(string text) => Assert.False(PageLineRange.TryParse(text, out _));

    [Fact]
    public void A_reversed_range_or_a_line_past_99_is_refused()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new PageLineRange(1310, 1205));
        Assert.Throws<ArgumentOutOfRangeException>(() => new PageLine(1, 100));
    }
}
