namespace OblaRo.Collections;

public static class ListExtensions
{
    /// <summary>
    /// Sorts the list in place, keeping the order of items that compare equal, and reports an
    /// index change for every item that moved.
    /// </summary>
    public static void Sort<T>(this List<T> list, Comparison<T> comparison, out List<ItemChange<T>> changes)
    {
        var sorted = list
            .Select((item, index) => (item, index))
            .OrderBy(p => p.item, Comparer<T>.Create(comparison))
            .ThenBy(p => p.index)
            .ToArray();

        changes = new List<ItemChange<T>>();

        for (var i = 0; i < sorted.Length; i++)
        {
            var (item, previousIndex) = sorted[i];
            list[i] = item;

            if (previousIndex != i)
            {
                changes.Add(ItemChange.ChangeIndex(item, previousIndex, i));
            }
        }
    }
}
