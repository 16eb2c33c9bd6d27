// Stand-in for MvvmCross (not served by the package registry): item access on a non-generic sequence.
using System.Collections;

namespace MvvmCross.Binding.Extensions;

public static class MvxEnumerableExtensions
{
    /// <summary>The item at position, counted from 0; past the end gives null.</summary>
    public static object? ElementAt(this IEnumerable items, int position)
    {
        if (items is IList list)
            return position < list.Count ? list[position] : null;

        var index = 0;
        foreach (var item in items)
        {
            if (index++ == position)
                return item;
        }
        return null;
    }
}
