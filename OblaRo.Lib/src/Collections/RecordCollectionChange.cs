/*
 * Common base for record add, remove and index-change entries, each of which exposes the RecordKey
 * of the record it concerns.
 */
using OblaRo.Models;

namespace OblaRo.Collections;

public abstract class RecordCollectionChange : ItemChange
{
    protected RecordCollectionChange(object item, ItemChangeType change, int previousIndex, int currentIndex) : base(
        item,
        change, previousIndex, currentIndex)
    {
    }

    public abstract RecordKey RecordKey { get; }
}
