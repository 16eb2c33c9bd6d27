/*
 * Checks the read-only array helpers. Wrapping shares a list's storage, while converting copies
 * it. Joined and composite arrays read their parts in order. A null item is dropped only when
 * asked. The untyped view keeps only items of the requested type.
 */
using OblaRo.Collections;
using Xunit;

namespace OblaRo.Tests.Collections;

public class ReadOnlyArrayTests
{
    [Fact]
    public void As_takes_over_the_storage_and_To_copies_it()
    {
        var list = new List<int> { 1, 2 };
        var wrapped = list.AsReadOnlyArray();
        var copied = new List<int> { 1, 2 }.ToReadOnly();

        // Adding after both conversions tells them apart: the wrapped array now shows 3 items, and
        // the copy keeps its 2.
        list.Add(3);

        Assert.Equal(new[] { 1, 2, 3 }, wrapped);
        Assert.Equal(new[] { 1, 2 }, copied);
        // Converting an array that is already read-only must give back that same instance, not
        // another copy.
        Assert.Same(copied, copied.ToReadOnly());
    }

    [Fact]
    public void Create_joins_arrays_in_order_and_a_composite_reads_across_parts()
    {
        var joined = ReadOnlyArray.Create(ReadOnlyArray.Create(1, 2), ReadOnlyArray<int>.Empty, ReadOnlyArray.Create(3));
        // The null part adds nothing: parts of 1, 0 and 2 items give a count of 3, and index 2 is
        // the second item of the last part.
        var composite = new CompositeReadOnlyArray<int>(new[] { ReadOnlyArray.Create(1), null, ReadOnlyArray.Create(2, 3) });

        Assert.Equal(new[] { 1, 2, 3 }, joined);
        Assert.Equal(3, composite.Count);
        Assert.Equal(3, composite[2]);
        Assert.Equal(new[] { 1, 2, 3 }, composite);
        // Index 3 is one past the end and must throw IndexOutOfRangeException.
        Assert.Throws<IndexOutOfRangeException>(() => composite[3]);
    }

    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 0)]
    public void AsReadOnlyArrayOf_leaves_out_null_only_when_asked(bool whereNotNull, int expectedCount)
    {
        Assert.Equal(expectedCount, ((string?)null).AsReadOnlyArrayOf(whereNotNull).Count);
    }

    [Fact]
    public void Untyped_ToReadOnly_keeps_only_items_of_the_type()
    {
        IReadOnlyArray mixed = ReadOnlyArray.Create<object>("a", 1, "b");

        Assert.Equal(new[] { "a", "b" }, mixed.ToReadOnly<string>());
    }
}
