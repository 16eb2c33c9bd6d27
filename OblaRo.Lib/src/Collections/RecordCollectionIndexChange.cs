/*
 * Records that a record moved from one collection position to another; ChangeIndex chains moves by
 * turning the current index into the previous one unless it is told to keep the existing previous
 * index.
 */
using OblaRo.Models;

namespace OblaRo.Collections;

public class RecordCollectionIndexChange(
    IRecord item,
    int previousIndex,
    int currentIndex) : RecordCollectionChange(item, ItemChange.ItemChangeType.ChangeIndex, previousIndex, currentIndex)
{
    public override ItemChange ChangeIndex(int newIndex, bool doNotChangePreviousIndex = false)
    {
        return new RecordCollectionIndexChange(Item, doNotChangePreviousIndex ? PreviousIndex : CurrentIndex, newIndex);
    }

    public IRecord Item { get; } = item;
    public override RecordKey RecordKey => Item.RecordKey;
}
