/*
 * Caches media drawings by the database id of their media record. Lookups by record and the keys
 * of stored drawings both go through TryGetCacheKeyFromRecord, so they agree. FindAndRemove hands
 * a drawing to a caller's list while it holds the cache lock. Additions and removals are copied
 * into an observable list.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Models;
using System;

namespace OblaRo.Media;

public sealed class MediaDrawingCache : ReferenceHoldingCache<MediaDrawing>
{
    public MediaDrawingCache() :
        base(TryGetCacheKeyFromDrawing)
    { }
        
    /// <summary>
    /// Returns null for an empty record, for a key that isn't stored, and for a stored null.
    /// </summary>
    public MediaDrawing? Find(MediaRecordSet record)
    {
        if (TryGetCacheKeyFromRecord(record, out var key) &&
            TryGet(key, out var drawing) &&
            drawing is not null)
        {
            return drawing;
        }

        return null;
    }

    public MediaDrawing? FindOrAdd(MediaRecordSet record, Func<MediaRecordSet, MediaDrawing> factory) =>
        TryGetCacheKeyFromRecord(record, out var key) ?
            GetOrAdd(key, k => factory(record)) :
            null;

    /// <summary>
    /// The lock covers the key lookup, the hand-over and the removal. The drawing is added to
    /// addToList before Remove, so the list already holds it when the cache drops it.
    /// </summary>
    public MediaDrawing? FindAndRemove(MediaRecordSet record, ReferenceHoldingList<MediaDrawing> addToList)
    {
        using var locker = TimedLocker.Lock(SyncLock);
        
        if (!TryGetCacheKeyFromRecord(record, out var key))
            return null;

        if (!TryGet(key, out var drawing))
            return null;

        addToList.Add(drawing);
        Remove(drawing);
        return drawing;
    }

    private static bool TryGetCacheKeyFromDrawing(MediaDrawing drawing, out CacheKey key) =>
        TryGetCacheKeyFromRecord(drawing.RecordSet, out key);

    private static bool TryGetCacheKeyFromRecord(MediaRecordSet record, out CacheKey key)
    {
        if (record.IsEmpty)
        {
            key = default;
            return false;
        }

        // Unlike MediaCache, the key is per record, not per file: a record with id 42 gets the key
        // "42", even when another record points at the same file.
        key = new CacheKey(record.MediaRecord.DatabaseId.ToString());
        return true;
    }

    /// <summary>
    /// The cached drawings as an observable list, kept in step with every addition and removal,
    /// for views that show what the cache holds.
    /// </summary>
    public IReadOnlyObservableList<MediaDrawing> Items => ItemList;

    private ObservableList<MediaDrawing> ItemList { get; } = new();

    protected override void OnItemsAdded(System.Collections.Generic.IReadOnlyList<MediaDrawing> added)
    {
        ItemList.AddRange(added.ToReadOnly());
        base.OnItemsAdded(added);
    }

    protected override void OnItemsRemoved(System.Collections.Generic.IReadOnlyList<MediaDrawing> removed)
    {
        ItemList.RemoveRange(removed.ToReadOnly());
        base.OnItemsRemoved(removed);
    }
}
