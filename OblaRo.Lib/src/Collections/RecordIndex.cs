/*
 * Keeps a lookup of the records in an IndexedList by their RecordKey and re-keys a record when its
 * primary key is set. Records subscribe to PrimaryKeySet as they are added and unsubscribe as they
 * are removed, so only records in the list drive key updates.
 */
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Collections;

/// <summary>
///     Index used to query record objects by their <see cref="RecordKey" />
/// </summary>
public class RecordIndex<TItem> : KeyedIndex<TItem, RecordKey> where TItem : class, IRecord
{
    public RecordIndex(IndexedList<TItem> list)
        : this(RecordKeyGenerator, list)
    {
    }

    public RecordIndex(KeyGenerator<TItem, RecordKey> keyGenerator, IndexedList<TItem> list)
        : base(keyGenerator, list)
    {
    }

    /// <summary>
    ///     Finds the records indicated by the specified record ids.
    /// </summary>
    /// <param name="ids">The items primary keys to resolve the items.</param>
    public IReadOnlyArray<TRecord> FindRecords<TRecord>(IReadOnlyArray<int> ids) where TRecord : class, IRecord
    {
        // Keys are built for TRecord from the ids; found items that are not of type TRecord are
        // dropped from the result.
        var keys = RecordKey.CreateEach<TRecord>(ids);
        return keys.Count == 0
            ? ReadOnlyArray<TRecord>.Empty
            : FindByKeys(keys).ToArrayWhereOfType<TRecord>().AsReadOnlyArray();
    }


    private void HandlePrimaryKeySet(object sender, ValueChangeEventArgs<int> e)
    {
        // Records whose current key is empty are ignored; otherwise the key passed to UpdateKey
        // carries the event's previous primary key value.
        if (!RecordKeyGenerator((TItem) sender, out var keyIn)) return;

        var keyOut = keyIn.SetPrimaryKey(e.PreviousValue);
        UpdateKey((TItem) sender, keyOut);
    }

    #region Overrides of KeyedIndex<TItem,RecordKey>

    protected override void OnAdded(TItem item)
    {
        base.OnAdded(item);
        item.PrimaryKeySet += HandlePrimaryKeySet;
    }

    protected override void OnRemoved(TItem item)
    {
        base.OnRemoved(item);
        item.PrimaryKeySet -= HandlePrimaryKeySet;
    }

    #endregion

    #region Multikey Gen

    /// <summary>
    /// Default key generator: an empty RecordKey returns false, so that record gets no key.
    /// </summary>
    private static bool RecordKeyGenerator(TItem record, out RecordKey key)
    {
        key = record.RecordKey;
        return !key.IsEmpty;
    }

    #endregion
}
