/*
 * Extension methods that classify a DatabaseId by the record or media type its path resolves to,
 * and that reduce lists of ids. Most type checks go through TryGetMediaType, which maps RecordType
 * to a MediaType and reads the default value as not media. The list helpers drop media whose
 * listed parent already covers them, and collapse sorted ids into ranges of consecutive keys under
 * one parent.
 */
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Models;

public static class DatabaseIdExtensions
{
    public static IReadOnlyArray<DatabaseId> ToDatabaseIds(this
        IReadOnlyList<IRecord> records)
        => records.SelectToReadOnly(r => r.DatabaseId);

    #region identity extensions

    public static bool IsScene(this DatabaseId databaseId)
        => databaseId.TryGetMediaType(out var type) && type.IsSceneType();
    public static bool IsScript(this DatabaseId databaseId)
        => databaseId.TryGetMediaType(out var type) && type.IsScriptType();

    public static bool IsMedia(this DatabaseId databaseId, MediaType mediaType)
        => databaseId.TryGetMediaType(out var type) && type == mediaType;
    public static bool IsMedia(this DatabaseId databaseId)
        => databaseId.TryGetMediaType(out _);

    public static bool IsL1Media(this DatabaseId databaseId)
        => databaseId.TryGetMediaType(out var type) && type.IsL1MediaType();
    public static bool IsL2Media(this DatabaseId databaseId)
        => databaseId.TryGetMediaType(out var type) && type.IsL2MediaType();
    public static bool IsL3Media(this DatabaseId databaseId)
        => databaseId.TryGetMediaType(out var type) && type.IsL3MediaType();
    public static bool IsL4Media(this DatabaseId databaseId)
        => databaseId.TryGetMediaType(out var type) && type.IsL4MediaType();

    /// <summary>
    /// False for an empty id or one whose record type cannot be resolved.
    /// </summary>
    public static bool Is<TRecord>(this DatabaseId databaseId)
        where TRecord : class, IRecord
    {
        return databaseId.RecordType != null
            && typeof(TRecord).IsAssignableFrom(databaseId.RecordType);
    }

    /// <summary>
    /// Checks the root type, so it holds at every depth of a Notebook path.
    /// </summary>
    public static bool IsNotebook(this DatabaseId databaseId)
        => typeof(Notebook).IsAssignableFrom(databaseId.RootType);

    public static bool TryGetMediaType(this DatabaseId databaseId,
        out MediaType mediaType)
    {
        // A result equal to the default MediaType is read as not media.
        mediaType = MediaRecord.GetMediaType(databaseId.RecordType);
        return mediaType != default;
    }

    public static bool HasLimit(this DatabaseId databaseId)
    {
        // True only for the four listed media types.
        return databaseId.TryGetMediaType(out var type) && type
            .EqualsAny([MediaType.AudiovisualSegment, MediaType.DepositionSegment,
                MediaType.Clip, MediaType.Designation]);
    }

    public static bool HasFile(this DatabaseId databaseId) =>
        typeof(IRecordWithFile).IsAssignableFrom(databaseId.RecordType);

    /// <summary>
    /// Walks up one parent at a time; an empty or root id is returned as is.
    /// </summary>
    public static DatabaseId FindRoot(this DatabaseId databaseId)
    {
        while (!databaseId.Parent.IsEmpty) databaseId = databaseId.Parent;
        return databaseId;
    }

    /// <summary>
    /// Keeps each listed L1 media id, and each media id at depth 2 to 4 whose parent is not listed.
    /// Empty, non-media and deeper ids are dropped. Example: [5, 5.2, 6.3, 6.3.1] keeps 5 and 6.3.
    /// </summary>
    public static List<DatabaseId> ExceptDescendantMedia(
        this IReadOnlyList<DatabaseId> mediaIds)
    {
        // Primary keys at depths 1 to 3, sorted below so the second pass can binary search for
        // each id's parent key.
        var level1MediaIds = new List<int>();
        var level2MediaIds = new List<int>();
        var level3MediaIds = new List<int>();
        var removedIds = new List<DatabaseId>(mediaIds.Count);
        foreach (var id in mediaIds)
        {
            if (id.IsEmpty || !id.IsMedia()) continue;
            if (id.Count == 1)
            {
                level1MediaIds.Add(id.PrimaryKey);
                removedIds.Add(id);
            }
            else if (id.Count == 2) level2MediaIds.Add(id.PrimaryKey);
            else if (id.Count == 3) level3MediaIds.Add(id.PrimaryKey);
        }
        level1MediaIds.Sort();
        level2MediaIds.Sort();
        level3MediaIds.Sort();
        foreach (var id in mediaIds)
        {
            if (id.IsEmpty || !id.IsMedia() || id.IsL1Media()) continue;
            if (id.Count < 2 || id.Count > 4) continue;
            // A parent is matched by primary key alone, taken from the id's last ancestor key.
            if (id.Count == 2 && level1MediaIds.BinarySearch(
                    id.AncestorPrimaryKeys[^1]) >= 0) continue;
            if (id.Count == 3 && level2MediaIds.BinarySearch(
                    id.AncestorPrimaryKeys[^1]) >= 0) continue;
            if (id.Count == 4 && level3MediaIds.BinarySearch(
                    id.AncestorPrimaryKeys[^1]) >= 0) continue;
            removedIds.Add(id);
        }
        return removedIds;
    }

    /// <summary>
    /// Returns false with empty ranges when any id is empty or the count does not exceed the
    /// threshold. Otherwise it builds ranges and returns false when they exceed the given share of
    /// the value count, e.g. 100 values succeed only with at most 50 ranges. On that second false
    /// the computed ranges are still returned.
    /// </summary>
    public static bool TryGetRanges(this IReadOnlyList<DatabaseId> values,
        out IReadOnlyList<DatabaseIdRange> ranges,
        int returnFalseIfCountLessThanOrEqualTo = 25,
        float returnFalseIfUnrangedValuePercent = 0.5f)
    {
        if (values.Any(v => v.IsEmpty) || values.Count <= returnFalseIfCountLessThanOrEqualTo)
        {
            ranges = Array.Empty<DatabaseIdRange>();
            return false;
        }
        ranges = values.ToList().ToRanges();
        if (ranges.Count > values.Count * returnFalseIfUnrangedValuePercent)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Converts a list of IDs into the smallest possible number of ranges that
    /// cover all input values.  If the input is sorted, and values contain no
    /// duplicate nor empty IDs, then each respective ID range will correspond
    /// exactly to an index range in the input list.
    /// </summary>
    /// <param name="ids">the list of IDs.</param>
    /// <returns>the list of ranges.</returns>
    public static List<DatabaseIdRange> ToRanges(this IReadOnlyList<DatabaseId> ids)
    {
        if (ids.Count == 0) return new List<DatabaseIdRange>();
        // Sorting by CompareTo and removing duplicates places siblings with consecutive keys next
        // to each other.
        var sorted = ids.OrderBy(x => x).Distinct().ToArray();
        var currentRange = sorted[0];

        if (sorted.Length == 1)
            return [new DatabaseIdRange(currentRange, currentRange)];
        var ranges = new List<DatabaseIdRange>();
        for (int i = 0; i < sorted.Length; i++)
        {
            var next = sorted[Math.Min(i + 1, sorted.Length - 1)];
            var current = sorted[i];
            // The last element has itself as next, so it always closes a range. Example: 3.1, 3.2,
            // 3.3, 4.1 gives 3.1–3.3 and 4.1–4.1.
            if (next.PrimaryKey == current.PrimaryKey + 1
                && next.Parent == current.Parent && i != sorted.Length - 1)
                continue;

            ranges.Add(new DatabaseIdRange(currentRange, current));
            // The element after a closed range starts the next one.
            currentRange = next;
        }
        return ranges;
    }
    #endregion
}
