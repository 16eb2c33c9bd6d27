/*
 * Builds an immutable summary of changes to a collection: the constructor first collapses each
 * item's redundant changes through RemoveRedundancies, then sorts the remaining changes into
 * Added, Removed and IndexChanged while Changes keeps the cleaned sequence. RemoveRedundancies
 * groups changes by item and drops add-to-remove chains that only moved the item. It also pairs a
 * remove with a later add, turning the pair into nothing or into one index change. The static
 * factories build change lists from added and removed arrays or from the difference of two arrays,
 * or concatenate several change sets.
 */
using System.Collections;

namespace OblaRo.Collections;

public class CollectionChanges : ICollectionChanges
{
    public CollectionChanges(IReadOnlyCollection<ItemChange> changes)
    {
        var addedItems = new List<object>();
        var removedItems = new List<object>();
        var indexChangedItems = new List<object>();

        var cleanedChanges = RemoveRedundancies(changes);
        foreach (var change in cleanedChanges)
        {
            switch (change.Change)
            {
                case ItemChange.ItemChangeType.Remove:
                    removedItems.Add(change.Item);
                    break;

                case ItemChange.ItemChangeType.Add:
                    addedItems.Add(change.Item);
                    break;

                case ItemChange.ItemChangeType.ChangeIndex:
                    indexChangedItems.Add(change.Item);
                    break;

                default:
                    // Any value outside the three change types ends construction with an
                    // exception.
                    throw new ArgumentOutOfRangeException();
            }
        }

        Changes = cleanedChanges.ToReadOnly();
        Added = new ReadOnlyArray<object>(addedItems, true);
        Removed = new ReadOnlyArray<object>(removedItems, true);
        IndexChanged = new ReadOnlyArray<object>(indexChangedItems, true);
    }

    /// <summary>
    /// An empty change set, for which HasIndexChangesOnly is false.
    /// </summary>
    public CollectionChanges()
    {
        Changes = ReadOnlyArray<ItemChange>.Empty;
        Added = ReadOnlyArray<object>.Empty;
        Removed = ReadOnlyArray<object>.Empty;
        IndexChanged = ReadOnlyArray<object>.Empty;
    }

    public static IReadOnlyArray<T> RemoveRedundancies<T>(IReadOnlyCollection<T> changes) where T : ItemChange
    {
        Guard.DoesNotContainNull(changes, nameof(changes));

        // Toss item additions & removals that cancel each other out.
        var cleanedChanges = new List<T>();
        // GroupBy keeps groups in order of each item's first appearance and keeps input order
        // within a group, so the result lists changes item by item rather than in the original
        // interleaved order.
        foreach (var changeGroup in changes.GroupBy(c => c.Item).ToList())
        {
            var changeCount = changeGroup.Count();
            if (changeCount == 1)
            {
                cleanedChanges.Add(changeGroup.Single());
                continue;
            }

            // First and last tell us if the change was reverted or moot
            var firstChange = changeGroup.First();
            var lastChange = changeGroup.Last();

            // A group that starts with an add and ends with a remove is dropped only when its
            // indexes form an unbroken chain. For example, Add(-1→2), ChangeIndex(2→5),
            // Remove(5→-1) vanishes, but a break in the chain falls through to pairing below.
            if (firstChange.Change == ItemChange.ItemChangeType.Add &&
                lastChange.Change == ItemChange.ItemChangeType.Remove)
            {
                // If they add & remove without change except index shifts, skip it.
                var expectedIndex = firstChange.PreviousIndex;
                // Stays true only while each change's PreviousIndex equals the preceding change's
                // CurrentIndex, starting from the first change's PreviousIndex.
                var index0Only = true;
                foreach (var change in changeGroup)
                {
                    if (change.PreviousIndex != expectedIndex)
                    {
                        index0Only = false;
                        break;
                    }
                    expectedIndex = change.CurrentIndex;
                }

                if (index0Only)
                {
                    continue;
                }
            }

            // Pairing works on a copy so entries can be removed and replaced while scanning.
            var copy = new List<T>(changeGroup);
            var firstRemoveIndex = -1;
            for (var i = 0; i < copy.Count; i++)
            {
                var change = copy[i];

                switch (change.Change)
                {
                    // Have not encountered an "add" event, cannot pair and destruct it.
                    case ItemChange.ItemChangeType.Remove:
                        // Each remove overwrites this, so an add pairs with the nearest remove
                        // before it.
                        firstRemoveIndex = i;
                        break;

                    case ItemChange.ItemChangeType.Add:
                        if (firstRemoveIndex >= 0)
                        {
                            // Covers the remove and everything between it and the add, but not the
                            // add itself.
                            var removeRange = i - firstRemoveIndex;
                            // With Remove at 3 and Add at 3, the range grows to include the add
                            // and both disappear. With Remove at 3 and Add at 7, the add is
                            // replaced by ChangeIndex 3→7, which keeps the remove's PreviousIndex.
                            if (change.CurrentIndex == copy[firstRemoveIndex].PreviousIndex)
                            {
                                // [Rm, Ad]: moot, ignore both.
                                removeRange++;
                            }
                            else
                            {
                                // [Rm, Ad]: becomes an index change to the new index.
                                copy[i] = (T)copy[firstRemoveIndex].ChangeIndex(change.CurrentIndex, true);
                            }

                            copy.RemoveRange(firstRemoveIndex, removeRange);
                            // Rewinds so the scan resumes right after the surviving entry. For
                            // example, a pair at 0 and 1 that becomes an index change leaves i at
                            // 0, and a pair that cancels leaves i at -1, so the next pass reads
                            // the former third entry.
                            i -= removeRange;
                            // Cleared so the next add pairs only with a remove that follows it.
                            firstRemoveIndex = -1;
                        }
                        break;
                }
            }

            cleanedChanges.AddRange(copy);
        }

        return cleanedChanges.AsReadOnlyArray();
    }

    /// <inheritdoc />
    IEnumerator<ItemChange> IEnumerable<ItemChange>.GetEnumerator() => Changes.GetEnumerator();

    /// <inheritdoc />
    IEnumerator IEnumerable.GetEnumerator() => Changes.GetEnumerator();

    public static CollectionChanges<T> Create<T>(params CollectionChanges<T>[] changes)
    {
        // Concatenates every input's Changes in argument order.
        return new CollectionChanges<T>(changes.SelectMany(c => c.Changes).ToArray());
    }

    public static CollectionChanges<T> CreateFromDifference<T>(IReadOnlyArray<T> current, IReadOnlyArray<T> previous)
    {
        // A null array counts as empty.
        current ??= ReadOnlyArray<T>.Empty;
        previous ??= ReadOnlyArray<T>.Empty;

        // Except compares by equality and ignores positions, so moved items yield nothing. For
        // example, previous [a, b] and current [b, c] give added [c] and removed [a].
        var addedItems = current.Except(previous).ToReadOnly();
        var removedItems = previous.Except(current).ToReadOnly();
        // ItemChange.Adds and Removes number items by their position in these difference arrays,
        // so in the example above c gets index 0, not its index 1 in current.
        return Create(addedItems, removedItems);
    }

    public static CollectionChanges<T> Create<T>(IReadOnlyArray<T> added, IReadOnlyArray<T> removed)
    {
        var changes = new List<ItemChange<T>>(added.Count + removed.Count);
        // Adds come before removes in the resulting change list.
        changes.AddRange(ItemChange.Adds(added));
        changes.AddRange(ItemChange.Removes(removed));
        return new CollectionChanges<T>(changes);
    }

    public static CollectionChanges<T> CreateAdded<T>(IReadOnlyArray<T> added)
    {
        var changes = new List<ItemChange<T>>(added.Count);
        changes.AddRange(ItemChange.Adds(added));
        return new CollectionChanges<T>(changes);
    }

    public static CollectionChanges<T> CreateRemoved<T>(IReadOnlyArray<T> removed)
    {
        var changes = new List<ItemChange<T>>(removed.Count);
        changes.AddRange(ItemChange.Removes(removed));
        return new CollectionChanges<T>(changes);
    }

    /// <summary>
    /// Returns whether the changes are only for indexes changing.
    /// </summary>
    public bool HasIndexChangesOnly => Added.Count == 0 && Removed.Count == 0 && IndexChanged.Count > 0;

    /// <inheritdoc />
    public int Count => Changes.Count;

    /// <inheritdoc />
    public IReadOnlyArray<ItemChange> Changes { get; protected set; }

    /// <inheritdoc />
    public IReadOnlyArray Added { get; protected set; }

    /// <inheritdoc />
    public IReadOnlyArray Removed { get; protected set; }

    /// <inheritdoc />
    public IReadOnlyArray IndexChanged { get; protected set; }
}
