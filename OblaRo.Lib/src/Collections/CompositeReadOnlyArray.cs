/*
 * Joins several read-only arrays into one view without copying their items, skipping null parts.
 * Count is summed once, when the array is constructed, from the parts' counts at that time. The
 * indexer walks the parts and takes each part's count off the index until the index falls inside
 * one. Enumeration and CopyTo visit the parts in the same order.
 */
using System.Collections;

namespace OblaRo.Collections;

/// <summary>
/// A read-only array made of other read-only arrays, read one after another without copying their
/// items. Null parts count as empty.
/// </summary>
public class CompositeReadOnlyArray<T> : IReadOnlyArray<T>
{
    private readonly IReadOnlyArray<T>?[] _parts;

    public CompositeReadOnlyArray(IReadOnlyArray<T>?[] parts, bool singleEnumeration = false)
    {
        // When singleEnumeration is false the parts array is cloned, so later changes to the
        // caller's array don't reach this view. When it is true, the caller's array is used as it
        // is.
        _parts = singleEnumeration ? parts : (IReadOnlyArray<T>?[])parts.Clone();

        foreach (var part in _parts)
        {
            Count += part?.Count ?? 0;
        }
    }

    public int Count { get; }

    public bool IsEmpty => Count == 0;

    public T this[int index]
    {
        get
        {
            // Example: parts of counts 2, null and 3 with index 3. Since 3 is not below 2, i
            // becomes 1; the null part counts 0; 1 is below 3, so item 1 of the third part is
            // returned. Negative or too-large indexes reach the throw.
            if (index >= 0)
            {
                var i = index;
                foreach (var part in _parts)
                {
                    var count = part?.Count ?? 0;
                    if (i < count)
                    {
                        return part![i];
                    }

                    i -= count;
                }
            }

            throw new IndexOutOfRangeException();
        }
    }

    object? IReadOnlyArray.this[int index] => this[index];

    bool ICollection.IsSynchronized => true;

    object ICollection.SyncRoot => this;

    public IEnumerator<T> GetEnumerator()
    {
        foreach (var part in _parts)
        {
            if (part == null)
            {
                continue;
            }

            foreach (var item in part)
            {
                yield return item;
            }
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Items are written in enumeration order from index on. Array.SetValue throws if the target is
    /// too short.
    /// </summary>
    public void CopyTo(Array array, int index)
    {
        foreach (var item in this)
        {
            array.SetValue(item, index++);
        }
    }
}
