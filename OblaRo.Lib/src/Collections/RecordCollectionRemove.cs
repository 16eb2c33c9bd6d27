/*
 * Records a record's removal by its RecordKey alone, together with the position it left and a
 * current index of -1.
 */
using OblaRo.Models;

namespace OblaRo.Collections;

public class RecordCollectionRemove : RecordCollectionChange
{
    /// <summary>
    /// Only the record's key is kept; the record object itself is not stored.
    /// </summary>
    public RecordCollectionRemove(IRecord record, int previousIndex)
        : this(record.RecordKey, previousIndex)
    {
    }

    public RecordCollectionRemove(RecordKey item, int previousIndex)
        : this(item, previousIndex, -1)
    {
    }

    protected RecordCollectionRemove(RecordKey item, int previousIndex, int currentIndex)
        : base(item, ItemChangeType.Remove, previousIndex, currentIndex)
    {
        Item = item;
    }

    /// <summary>
    /// The copy takes newIndex as its current index.
    /// </summary>
    public override ItemChange ChangeIndex(int newIndex, bool doNotChangePreviousIndex = false)
    {
        return new RecordCollectionRemove(Item, doNotChangePreviousIndex ? PreviousIndex : CurrentIndex, newIndex);
    }

    public RecordKey Item { get; }
    public override RecordKey RecordKey => Item;
}
