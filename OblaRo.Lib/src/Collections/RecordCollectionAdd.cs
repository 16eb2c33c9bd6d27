/*
 * Records one record's arrival in a collection as an add change, keeping the record itself and
 * reporting its key as the change's key.
 */
using OblaRo.Models;

namespace OblaRo.Collections;

public class RecordCollectionAdd : RecordCollectionChange
{
    /// <summary>
    /// A fresh add has no earlier position, so the previous index is -1.
    /// </summary>
    public RecordCollectionAdd(IRecord item, int currentIndex)
        : this(item, currentIndex, -1)
    {
    }

    protected RecordCollectionAdd(IRecord item, int currentIndex, int previousIndex)
        : base(item, ItemChangeType.Add, previousIndex, currentIndex)
    {
        Item = item;
    }

    /// <summary>
    /// The copy sits at newIndex; its previous index is the old current index, or the existing
    /// previous index when doNotChangePreviousIndex is set.
    /// </summary>
    public override ItemChange ChangeIndex(int newIndex, bool doNotChangePreviousIndex = false)
    {
        return new RecordCollectionAdd(Item, newIndex, doNotChangePreviousIndex ? PreviousIndex : CurrentIndex);
    }

    public IRecord Item { get; }
    public override RecordKey RecordKey => Item.RecordKey;
}
