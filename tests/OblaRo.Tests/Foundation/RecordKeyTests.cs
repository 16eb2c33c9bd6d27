/*
 * Checks record keys made of a type and an integer primary key: equality and hashing, replacing
 * the primary key, ordering, and making one key per value of an integer range. The two empty
 * classes serve only as distinct key types.
 */
using OblaRo;
using Xunit;

namespace OblaRo.Tests.Foundation;

public class RecordKeyTests
{
    private class Alpha { }

    private class Beta { }

    [Fact]
    public void Keys_are_equal_when_type_and_primary_key_match()
    {
        var key = RecordKey.Create<Alpha>(7);
        Assert.Equal(key, RecordKey.Create(typeof(Alpha), 7));
        Assert.Equal(key.GetHashCode(), RecordKey.Create(typeof(Alpha), 7).GetHashCode());
        Assert.NotEqual(key, RecordKey.Create<Beta>(7));
        Assert.NotEqual(key, RecordKey.Create<Alpha>(8));
        Assert.Equal(RecordKey.Create<Alpha>(9), key.SetPrimaryKey(9));
        // Setting a primary key on the empty key leaves it empty rather than producing a key with
        // no type.
        Assert.True(RecordKey.Empty.SetPrimaryKey(9).IsEmpty);
    }

    [Fact]
    public void Keys_order_empty_first_then_by_type_then_primary_key()
    {
        // Sorted with Compare, the empty key comes first, keys then group by type (Alpha before
        // Beta here), and within a type they order by primary key.
        var keys = new[] { RecordKey.Create<Beta>(1), RecordKey.Create<Alpha>(5), RecordKey.Empty, RecordKey.Create<Alpha>(2) };
        Array.Sort(keys, RecordKey.Compare);
        Assert.Equal(new[] { RecordKey.Empty, RecordKey.Create<Alpha>(2), RecordKey.Create<Alpha>(5), RecordKey.Create<Beta>(1) }, keys);
    }

    [Fact]
    public void CreateEach_makes_one_key_per_primary_key_of_a_range()
    {
        // The range is inclusive, so 3..5 yields three keys; the empty range yields none.
        var keys = RecordKey.CreateEach(typeof(Alpha), new RangeI(3, 5));
        Assert.Equal(new[] { 3, 4, 5 }, keys.Select(k => k.PrimaryKey));
        Assert.Empty(RecordKey.CreateEach(typeof(Alpha), RangeI.Empty));
    }
}
