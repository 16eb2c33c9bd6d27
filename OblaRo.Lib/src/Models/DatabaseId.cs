/*
 * Identifies a record by its root record type plus the path of integer keys from that root down to
 * the record, e.g. root key 3, child 7, grandchild 9 written "3.7.9". The last key is PrimaryKey
 * and the earlier ones are kept as ancestor keys. The record type at the end of the path comes
 * from RootType and depth, stepping through child media types for media roots. Ids are built from
 * a record, from a type and key array, or by appending a key to a parent id, and they can be
 * parsed from dotted strings. Equality and the == and != operators go through CompareTo, so ids
 * compare and sort as paths.
 */
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Models;

public readonly struct DatabaseId : IComparable<DatabaseId>, IEquatable<DatabaseId>
{
    /// <summary>
    /// The default value has no root type and key 0, so IsEmpty is true.
    /// </summary>
    public static DatabaseId Empty { get; }
    /// <summary>
    /// A path whose last key is 0 also counts as empty, whatever its root type.
    /// </summary>
    public bool IsEmpty => PrimaryKey == default || RootType == null;
    public Type? RecordType
    {
        get
        {
            if (IsEmpty) return null;
            if (Count == 1) return RootType;
            // A Notebook root keeps Notebook as the record type at every depth.
            if (RootType!.Equals(typeof(Notebook))) return typeof(Notebook);
            if (typeof(IMediaRecord).IsAssignableFrom(RootType))
            {
                var mediaType = MediaRecord.GetMediaType(RootType);
                // Steps down one media level per key below the root, e.g. a depth-3 id under an L1
                // media root moves to the child media type twice.
                for (int level = Count; level > 1; level--)
                    mediaType = mediaType.GetChildMediaType();
                return mediaType.ToType();
            }
            // Deeper ids under a root that is neither Notebook nor media have no resolved type.
            return null;
        }
    }
    public int PrimaryKey { get; }
    public RecordKey RecordKey => IsEmpty
        ? RecordKey.Empty : RecordKey.Create(RecordType!, PrimaryKey);
    public IReadOnlyList<int> AncestorPrimaryKeys => _ancestorKeys ?? Array.Empty<int>();
    public IReadOnlyList<DatabaseId> Ancestors
    {
        get
        {
            var rootType = RootType;
            var keys = AncestorPrimaryKeys;
            // Yields one id per ancestor, each a prefix of the path: for 3.7.9 the ancestor keys
            // [3, 7] give 3 and 3.7.
            return [.. keys.Select((d, i) =>
                new DatabaseId(rootType!, keys.Take(i + 1).ToArray()))];
        }
    }
    /// <summary>
    /// Built from the ancestor keys alone, so 3.7.9 gives 3.7; a root or empty id yields Empty.
    /// </summary>
    public DatabaseId Parent => !IsRoot && !IsEmpty
            ? new DatabaseId(RootType!, [.. AncestorPrimaryKeys])
            : Empty;
    /// <summary>
    /// Indexes the full path root first: for 3.7.9, [0] is 3, [1] is 7, [2] is the primary key 9,
    /// and [3] throws.
    /// </summary>
    public int this[int index] => Count - 1 is var last
        && last > index ? AncestorPrimaryKeys[index]
        : last == index ? PrimaryKey
        : throw new ArgumentOutOfRangeException(nameof(index));
    /// <summary>
    /// The primary key is counted too, so an empty id still reports 1.
    /// </summary>
    public int Count => AncestorPrimaryKeys.Count + 1;
    public Type? RootType { get; }
    public bool IsRoot => !IsEmpty && Count == 1;
    readonly int[]? _ancestorKeys;

    /// <summary>
    /// A child record with a parent is placed under the parent's own id; a record that is not a
    /// child, or an optional child with no parent, becomes a one-key root of its runtime type.
    /// </summary>
    public DatabaseId(IRecord record)
    {
        if (record == null) { this = default; return; }

        if (record is IChildRecord child)
        {
            if (child.Parent is IParentRecord parent)
            {
                this = new DatabaseId(child.AutoId, parent.DatabaseId);
                return;
            }
            else if (child.IsParentRequired)
            {
                // A child whose parent is required but missing is refused after Guard.Break.
                Guard.Break();
                throw new ArgumentException(
                    "Parent must be set on child record.");
            }
        }

        // not child type, or child type with no parent
        this = new DatabaseId(record.GetType(), [record.PrimaryKey]);
    }

    /// <summary>
    /// Takes the whole path, root key first; a null root type or no keys yields an empty id. A
    /// media root must be an L1 media type, otherwise an ArgumentException is passed to
    /// Guard.Throw.
    /// </summary>
    public DatabaseId(Type rootType, params int[] ids)
    {
        if (ids == null || ids.Length == 0 || rootType == null)
        {
            PrimaryKey = 0;
            RootType = null;
            _ancestorKeys = Array.Empty<int>();
            return;
        }

        if (ids.Length == 1)
        {
            PrimaryKey = ids[0];
            _ancestorKeys = Array.Empty<int>();
        }

        if (typeof(IMediaRecord).IsAssignableFrom(rootType)
            && !typeof(IL1Media).IsAssignableFrom(rootType))
        {
            Guard.Throw(new ArgumentException(
                "Root media type must be L1 media"));
        }

        // The last key becomes the primary key and the rest, in order, the ancestor keys, e.g. [3,
        // 7, 9] gives primary key 9 and ancestors [3, 7].
        PrimaryKey = ids.Last();
        RootType = rootType;
        _ancestorKeys = ids.Take(ids.Length - 1).ToArray();
    }

    /// <summary>
    /// Extends the parent's path by one key under the parent's root type: parent 3.7 and key 9 give
    /// 3.7.9. An empty parent gives an empty id.
    /// </summary>
    public DatabaseId(int primaryKey, DatabaseId parentDatabaseId)
    {
        if (parentDatabaseId.IsEmpty)
        {
            PrimaryKey = 0;
            RootType = null;
            _ancestorKeys = Array.Empty<int>();
            return;
        }

        PrimaryKey = primaryKey;
        RootType = parentDatabaseId.RootType;
        var ancestors = new int[parentDatabaseId.AncestorPrimaryKeys.Count + 1];
        parentDatabaseId.AncestorPrimaryKeys.CopyTo(ancestors, 0);
        ancestors[parentDatabaseId.AncestorPrimaryKeys.Count]
            = parentDatabaseId.PrimaryKey;
        _ancestorKeys = ancestors;
    }

    public DatabaseId Append(int id) => new(id, this);

    /// <summary>
    /// Keeps the first count keys of the path: 3.7.9 truncated to 2 is 3.7, and to 0 is Empty;
    /// counts outside 0..Count throw.
    /// </summary>
    public DatabaseId Truncate(int count)
    {
        if (count < 0 || count > Count)
            throw new ArgumentOutOfRangeException(nameof(count));
        if (count == Count) return this;
        if (count == 0) return Empty;
        return new DatabaseId(RootType!, [.. ToArray().Take(count)]);
    }

    public bool IsSibling(DatabaseId other)
    {
        // Siblings share depth and root type and are deeper than 1, so roots are never siblings.
        if (IsEmpty || other.IsEmpty || Count != other.Count || Count <= 1)
            return false;
        if (!RootType!.Equals(other.RootType))
            return false;

        // if the parents are equal, they are siblings
        return this[Count - 2] == other[Count - 2];
    }

    public bool IsChildOf(DatabaseId parent) => parent.IsParentOf(this);
    public bool IsParentOf(DatabaseId child)
    {
        // A parent is exactly one level shallower with the same root type, and its primary key
        // must equal the child's last ancestor key.
        if (IsEmpty || child.IsEmpty || Count + 1 != child.Count) return false;
        if (!RootType!.Equals(child.RootType)) return false;

        return PrimaryKey == child.AncestorPrimaryKeys[
            child.AncestorPrimaryKeys.Count - 1];
    }

    public bool IsDescendantOf(DatabaseId ancestor) => ancestor.IsAncestorOf(this);
    public bool IsAncestorOf(DatabaseId descendant)
    {
        if (IsEmpty || descendant.IsEmpty || Count >= descendant.Count)
            return false;
        if (!RootType!.Equals(descendant.RootType))
            return false;
        return this == new DatabaseId(RootType, descendant
            .AncestorPrimaryKeys.Take(Count).ToArray());
    }

    /// <summary>
    /// Combines the primary key with each ancestor key, shifted right by four more bits per level.
    /// RootType is left out, so ids that compare equal also hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        // offset each key to avoid destructive overlapping
        int hash = PrimaryKey.GetHashCode();
        var ancestors = AncestorPrimaryKeys;
        for (int i = 0; i < ancestors.Count; i++)
            hash ^= ancestors[i].GetHashCode() >> i * 4;
        return hash;
    }

    /// <summary>
    /// Returns the path root first, e.g. 3.7.9 gives [3, 7, 9]; an empty id gives an empty array.
    /// </summary>
    public int[] ToArray()
    {
        if (IsEmpty) return Array.Empty<int>();
        return [.. AncestorPrimaryKeys, PrimaryKey];
    }

    public override string ToString() => ToString(".");
    public string ToString(string separator) => ToString(separator, false);
    /// <summary>
    /// Joins the path with the separator, e.g. 3.7.9 with "/" gives "3/7/9". The prefix option puts
    /// the record type name in front, and an empty id gives an empty string.
    /// </summary>
    public string ToString(string separator, bool prefixWithRecordType)
    {
        var ancestors = AncestorPrimaryKeys;
        if (IsEmpty) return string.Empty;
        string id = string.Join(separator, ancestors.Append(PrimaryKey));
        if (prefixWithRecordType) id = RecordType?.Name + separator + id;
        return id;
    }

    public override bool Equals(object? obj) =>
        obj is DatabaseId id && Equals(id);
    /// <summary>
    /// Orders by root type name, then key by key along the path, then by depth when one path is a
    /// prefix of the other, so "3.7" sorts before "3.7.1" and "3.7.1" before "3.8".
    /// </summary>
    public int CompareTo(DatabaseId other)
    {
        // Different root types order by type name; a null root type sorts first, since
        // string.Compare places null before any string.
        if (RootType != other.RootType)
            return string.Compare(RootType?.Name, other.RootType?.Name);

        // path is based on ancestor IDs
        var ancestors = AncestorPrimaryKeys;
        var otherAncestors = other.AncestorPrimaryKeys;
        int count = Math.Min(ancestors.Count, otherAncestors.Count);
        for (int i = 0; i < count; i++)
        {
            if (Comparer<int>.Default.Compare(ancestors[i], otherAncestors[i])
                is var nonzero and not 0) return nonzero;
        }

        // if shared ancestors equal, compare the next key; on a prefix, shorter path comes first
        if (ancestors.Count != otherAncestors.Count)
        {
            // Worked case: 3.7 against 3.7.1 has ancestors [3] and [3, 7]. The shared key 3 ties,
            // then primary key 7 ties with the other's ancestor 7, so the shorter path sorts
            // first.
            int next = ancestors.Count < otherAncestors.Count
                ? Comparer<int>.Default.Compare(PrimaryKey, otherAncestors[count])
                : Comparer<int>.Default.Compare(ancestors[count], other.PrimaryKey);
            return next != 0 ? next : Comparer<int>.Default.Compare(
                ancestors.Count, otherAncestors.Count);
        }

        // if paths equal, compare primary keys
        return Comparer<int>.Default.Compare(PrimaryKey, other.PrimaryKey);
    }

    /// <summary>
    /// Two ids are equal exactly when CompareTo returns 0.
    /// </summary>
    public bool Equals(DatabaseId other) => CompareTo(other) == 0;

    /// <summary>
    /// Accepts only digits and dots, so signs and spaces fail. An empty string or an empty segment
    /// such as "3..7" fails in int.Parse, and a key too large for int fails by overflow; all of
    /// these return false with an empty array.
    /// </summary>
    public static bool TryParseIds(string? databaseId, out int[] value)
    {
        value = Array.Empty<int>();
        if (databaseId == null) return false;
        try
        {
            foreach (var c in databaseId)
                if (c != '.' && char.IsDigit(c) == false) return false;

            value = databaseId.Split('.').SelectToArray(int.Parse);
            return true;
        }
        catch (ArgumentException) { }
        catch (FormatException) { }
        catch (OverflowException) { }
        return false;
    }

    /// <summary>
    /// Returns false only when an argument is null or parsing fails; the root type itself is
    /// checked by the constructor.
    /// </summary>
    public static bool TryParse(Type rootType, string? databaseId,
        out DatabaseId value)
    {
        value = Empty;
        if (databaseId == null || rootType == null) return false;
        if (!TryParseIds(databaseId, out var ids)) return false;
        value = new DatabaseId(rootType, ids);
        return true;
    }

    /// <summary>
    /// All or nothing: the first entry that fails leaves values empty and returns false, and a null
    /// or empty input also returns false.
    /// </summary>
    public static bool TryParseEach(Type rootType, string?[] databaseIds,
        out DatabaseId[] values)
    {
        values = Array.Empty<DatabaseId>();
        if (rootType == null || databaseIds == null || databaseIds.Length == 0)
            return false;
        try
        {
            var ids = new DatabaseId[databaseIds.Length];
            for (int i = 0; i < databaseIds.Length; i++)
            {
                if (!TryParse(rootType, databaseIds[i], out var id))
                    return false;
                ids[i] = id;
            }
            values = ids;
            return true;
        }
        catch (FormatException) { return false; }
    }

    public static IReadOnlyArray<DatabaseId> GetIntermediateIds(
        DatabaseId ancestor, DatabaseId descendant)
    {
        // all of the bad cases that have no return value
        if (descendant.IsEmpty || descendant.Count == ancestor.Count
            || descendant.Count == 1 || descendant.IsSibling(ancestor)
            || descendant.IsParentOf(ancestor)
            || descendant.IsChildOf(ancestor))
            return ReadOnlyArray<DatabaseId>.Empty;

        var result = new List<DatabaseId>();
        var id = descendant.IsDescendantOf(ancestor) ? descendant.Truncate(
            ancestor.Count + 1) : descendant.Truncate(1);
        // Each pass truncates one key deeper, and the loop stops on reaching the descendant
        // itself, which is not added.
        while (id != descendant)
        {
            result.Add(id);
            id = descendant.Truncate(id.Count + 1);
        }
        return result.AsReadOnlyArray();
    }

    public static bool operator ==(DatabaseId x, DatabaseId y) => x.Equals(y);
    public static bool operator !=(DatabaseId x, DatabaseId y) => !x.Equals(y);

    /// <summary>
    /// Checks the dotted string form by building an id against Notebook as the root type.
    /// </summary>
    public static bool IsValid(string? databaseId) =>
        TryParse(typeof(Notebook), databaseId, out _);
}
