/*
 * Tests of the observable list, the read-only array builder, the change summaries and option
 * equivalence, each pinning behaviour down with a worked example. The list tests expect one change
 * report per edit, snapshots that never change, kept sort order, keyed indexes and held
 * notifications. The builder tests check the ordered change log and how shifts clamp at the ends.
 * The change tests check how a log's entries fold into adds, removes and moves.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using OblaRo.Collections;
using Xunit;

namespace OblaRo.Tests.Collections;

public class ObservableListTests
{
    [Fact]
    public void An_edit_reports_its_adds_removes_and_moves_once_done()
    {
        var list = new ObservableList<string>(new[] { "a", "b", "c" });
        var changing = new List<CollectionChangeEventArgs<string>>();
        var changed = new List<CollectionChangeEventArgs<string>>();
        list.ItemsChanging += (_, e) => changing.Add(e);
        list.ItemsChanged += (_, e) => changed.Add(e);

        // Replacing indices 0 and 1 of a, b, c with x removes a and b and inserts x, so c moves
        // from index 2 to 1 and is reported as an index change, not as a remove and an add.
        list.ReplaceRange(0, 2, ReadOnlyArray.Create("x"));

        Assert.Equal(new[] { "x", "c" }, list.ReadOnly);
        var e = Assert.Single(changed);
        Assert.Single(changing);
        Assert.Equal(new[] { "x" }, e.Added);
        // The order of the removed items is not fixed, so they are sorted before comparing.
        Assert.Equal(new[] { "a", "b" }, e.Removed.OrderBy(s => s));
        Assert.Equal(new[] { "c" }, e.IndexChanged);
    }

    [Fact]
    public void A_bound_view_is_told_to_reread_the_list_after_each_edit()
    {
        var list = new ObservableList<string>(new[] { "a" });
        var resets = new List<NotifyCollectionChangedAction>();
        ((INotifyCollectionChanged)list).CollectionChanged += (_, e) => resets.Add(e.Action);

        // Each edit is expected to raise a Reset rather than an itemised change.
        list.Add("b");
        list.Remove("a");

        Assert.Equal(new[] { NotifyCollectionChangedAction.Reset, NotifyCollectionChangedAction.Reset }, resets);
    }

    [Fact]
    public void A_snapshot_taken_before_an_edit_stays_as_it_was()
    {
        var list = new ObservableList<int>(new[] { 1, 2 });
        // The snapshot taken here must not see the later add or removal.
        var before = list.ReadOnly;

        list.Add(3);
        list.RemoveAt(0);

        Assert.Equal(new[] { 1, 2 }, before);
        Assert.Equal(new[] { 2, 3 }, list.ReadOnly);
    }

    [Fact]
    public void A_sorted_list_keeps_its_order_and_refuses_shifts()
    {
        // With an ascending sorter, 3 and 1 plus the added 2 give 1, 2, 3. Shifting is refused on
        // a sorted list, so no index is returned.
        var list = new ObservableList<int>(new[] { 3, 1 }) { Sorter = (x, y) => x.CompareTo(y) };

        list.Add(2);

        Assert.Equal(new[] { 1, 2, 3 }, list.ReadOnly);
        Assert.Empty(list.ShiftItems(ReadOnlyArray.Create(0), 1));
    }

    [Fact]
    public void Adding_through_the_non_generic_list_gives_the_new_items_index()
    {
        var list = new ObservableList<int>(new[] { 3, 1 }) { Sorter = (x, y) => x.CompareTo(y) };

        // The non-generic Add returns where the item lands after sorting: 2 goes between 1 and 3,
        // at index 1.
        Assert.Equal(1, ((System.Collections.IList)list).Add(2));
    }

    [Fact]
    public void A_keyed_list_drops_an_emptied_key_and_swaps_two_items_of_one_key()
    {
        // Each string's key is its first character, and duplicate keys are allowed, so a1 and a2
        // share key a.
        var list = new ObservableList<string>(l => new KeyedIndex<string, char>((string s, out char k) => (k = s[0]) != 0, l) { AllowDuplicateKeys = true });
        list.AddRange(ReadOnlyArray.Create("a1", "a2", "b1"));
        var index = (KeyedIndex<string, char>)list.Index;

        // Removing b1 leaves key b with no items, which drops that key. Shifting index 0 by 1 then
        // swaps a1 and a2 within key a.
        list.Remove("b1");
        list.ShiftItems(ReadOnlyArray.Create(0), 1);

        Assert.Equal(1, index.KeyCount);
        Assert.Equal(new[] { "a2", "a1" }, list.ReadOnly);
    }

    [Fact]
    public void A_keyed_list_with_a_case_blind_comparer_finds_and_refuses_a_key_in_other_case()
    {
        // Duplicate keys are not allowed here and keys compare without regard to case, so "apple"
        // is refused because it clashes with "Apple".
        var list = new ObservableList<string>(l => new KeyedIndex<string, string>((string s, out string k) => (k = s) != null, l) { KeyEqualityComparer = StringComparer.OrdinalIgnoreCase });
        list.Add("Apple");
        list.AddRange(ReadOnlyArray.Create("apple", "Pear"));
        var index = (KeyedIndex<string, string>)list.Index;

        Assert.Equal(new[] { "Apple", "Pear" }, list.ReadOnly);
        Assert.Equal(new[] { "Apple" }, index.FindByKey("APPLE"));
    }

    [Fact]
    public void Notifications_are_held_while_suspended_and_raised_once_per_property()
    {
        var list = new ObservableList<int>();
        var names = new List<string?>();
        list.PropertyChanged += (_, e) => names.Add(e.PropertyName);

        // Nested scopes hold notifications until the outer one ends.
        using (list.BeginNotifySuspensionScope())
        {
            using (list.BeginNotifySuspensionScope())
            {
                list.Add(1);
                list.Add(2);
            }

            Assert.Empty(names);
        }

        // Two adds give one notice each for ReadOnly and Count.
        Assert.Equal(new[] { nameof(list.ReadOnly), nameof(list.Count) }, names);
    }
}

public class ReadOnlyArrayBuilderTests
{
    [Fact]
    public void ReplaceRange_records_removes_then_adds_then_the_shift_of_the_items_after()
    {
        var builder = new ReadOnlyArrayBuilder<string>(new[] { "a", "b", "c", "d" });

        // Replacing b at index 1 with x and y logs the removal first, then each add, then c and d
        // each moving up by one. A missing index is written as -1.
        Assert.True(builder.ReplaceRange(1, 1, ReadOnlyArray.Create("x", "y")));

        Assert.Equal(new[] { "a", "x", "y", "c", "d" }, builder);
        Assert.Equal(
            new[] { "Remove b 1>-1", "Add x -1>1", "Add y -1>2", "ChangeIndex c 2>3", "ChangeIndex d 3>4" },
            builder.Changes.Select(c => $"{c.Change} {c.Item} {c.PreviousIndex}>{c.CurrentIndex}"));
    }

    /// <summary>
    /// Shifting b and c right by 1 puts d in front of them. Shifting c by -5 stops at index 0.
    /// Shifting the last item right leaves it in place.
    /// </summary>
    [Theory]
    [InlineData(new[] { 1, 2 }, 1, "a,d,b,c")]
    [InlineData(new[] { 2 }, -5, "c,a,b,d")]
    [InlineData(new[] { 3 }, 4, "a,b,c,d")]
    public void ShiftItems_moves_the_block_and_clamps_at_the_ends(int[] indices, int shiftBy, string expected)
    {
        var builder = new ReadOnlyArrayBuilder<string>(new[] { "a", "b", "c", "d" });

        builder.ShiftItems(indices.AsReadOnlyArray(), shiftBy);

        Assert.Equal(expected, string.Join(",", builder));
    }

    [Fact]
    public void RemoveIndices_moves_each_kept_item_down_by_the_removals_before_it()
    {
        var builder = new ReadOnlyArrayBuilder<string>(new[] { "a", "b", "c", "d", "e" });

        // The indices are given out of order. e at index 4 has two removals before it, so it ends
        // at index 2.
        builder.RemoveIndices(ReadOnlyArray.Create(3, 1));

        Assert.Equal(new[] { "a", "c", "e" }, builder);
        Assert.Contains(builder.Changes, c => c.Item == "e" && c.PreviousIndex == 4 && c.CurrentIndex == 2);
    }

    [Fact]
    public void Writes_after_a_snapshot_are_all_kept_and_reported_once()
    {
        var builder = new ReadOnlyArrayBuilder<string>(new[] { "a", "b" });
        builder[0] = "x";
        builder.ToReadOnly(out _);

        // Overwriting from index 1 replaces b with y and appends z and w, giving a count of 4.
        Assert.Equal(4, builder.OverwriteRange(1, ReadOnlyArray.Create("y", "z", "w")));

        Assert.Equal(new[] { "x", "y", "z", "w" }, builder.ToReadOnly(out var changes));
        // Only writes made since the last snapshot are reported, so x, written before it, is not
        // among the adds.
        Assert.Equal(new[] { "w", "y", "z" }, changes.Added.Order());
    }

    [Fact]
    public void ToReadOnly_hands_out_the_same_snapshot_until_the_next_edit()
    {
        var builder = new ReadOnlyArrayBuilder<int>(new[] { 2, 1 });
        builder.Sort((x, y) => x.CompareTo(y));

        var first = builder.ToReadOnly(out var changes);

        Assert.Same(first, builder.ToReadOnly(out _));
        // Sorting 2, 1 to 1, 2 moves both items.
        Assert.Equal(2, changes.IndexChanged.Count);
        builder.Add(3);
        Assert.NotSame(first, builder.ToReadOnly(out _));
        Assert.Equal(new[] { 1, 2 }, first);
    }
}

public class CollectionChangesTests
{
    [Fact]
    public void An_add_then_remove_of_the_same_item_cancels_out()
    {
        // Adding a and then removing it cancels out, leaving only the add of b.
        var changes = new CollectionChanges<string>(new[] { ItemChange.Add("a", 0), ItemChange.Remove("a", 0), ItemChange.Add("b", 0) });

        Assert.Equal(new[] { "b" }, changes.Added);
        Assert.Empty(changes.Removed);
    }

    [Fact]
    public void A_remove_then_add_elsewhere_becomes_one_move()
    {
        // Removing a at 0 and adding it at 2 folds into one move from 0 to 2.
        var changes = new CollectionChanges<string>(new[] { ItemChange.Remove("a", 0), ItemChange.Add("a", 2) });

        var move = Assert.Single(changes.Changes);
        Assert.Equal(ItemChange.ItemChangeType.ChangeIndex, move.Change);
        Assert.Equal((0, 2), (move.PreviousIndex, move.CurrentIndex));
        Assert.True(changes.HasIndexChangesOnly);
    }
}

public class EquivalenceTests
{
    [Fact]
    public void Options_are_equivalent_by_value_and_type_not_identity()
    {
        // The names differ but the values are equal, so the options are equivalent. An int 1 and a
        // long 1 are not, because the value type differs too.
        var a = Option.Create("One", 1);
        var b = Option.Create("Uno", 1);

        Assert.True(a.IsEquivalent(b));
        Assert.False(a.IsEquivalent(Option.Create("One", 2)));
        Assert.False(a.IsEquivalent(Option.Create("One", 1L)));
        Assert.True(Comparers.EquivalenceComparer<Option<int>>.Default.Equals(a, b));
    }
}
