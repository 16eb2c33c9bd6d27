using OblaRo.Collections;

namespace OblaRo;

/// <summary>
/// Identifies one record by its type and primary key. Keys are equal when both match, and order
/// by type name, then primary key.
/// </summary>
public readonly struct RecordKey : IEquatable<RecordKey>, IComparable<RecordKey>
{
    public static RecordKey Empty { get; }

    public RecordKey(Type recordType, int primaryKey)
    {
        RecordType = recordType ?? throw new ArgumentNullException(nameof(recordType));
        PrimaryKey = primaryKey;
    }

    /// <summary>
    /// Null only for <see cref="Empty"/>.
    /// </summary>
    public Type? RecordType { get; }

    public int PrimaryKey { get; }

    public bool IsEmpty => RecordType == null;

    public static RecordKey Create(Type recordType, int primaryKey) => new(recordType, primaryKey);

    public static RecordKey Create<TRecord>(int primaryKey) => new(typeof(TRecord), primaryKey);

    /// <summary>
    /// One key for each primary key of the inclusive range; an empty range gives none.
    /// </summary>
    public static IReadOnlyArray<RecordKey> CreateEach(Type recordType, RangeI primaryKeys)
    {
        if (primaryKeys.IsEmpty)
            return ReadOnlyArray<RecordKey>.Empty;

        var keys = new RecordKey[primaryKeys.Length];
        for (var i = 0; i < keys.Length; i++)
            keys[i] = new RecordKey(recordType, primaryKeys.Begin + i);
        return keys.AsReadOnlyArray();
    }

    public static IReadOnlyArray<RecordKey> CreateEach(Type recordType, IReadOnlyList<int> primaryKeys) =>
        primaryKeys.Select(k => new RecordKey(recordType, k)).ToArray().AsReadOnlyArray();

    public static IReadOnlyArray<RecordKey> CreateEach<TRecord>(IReadOnlyList<int> primaryKeys) =>
        CreateEach(typeof(TRecord), primaryKeys);

    /// <summary>
    /// The same record type with another primary key.
    /// </summary>
    public RecordKey SetPrimaryKey(int primaryKey) => IsEmpty ? Empty : new RecordKey(RecordType!, primaryKey);

    /// <summary>
    /// Empty sorts first; other keys sort by the type's full name, then by primary key.
    /// </summary>
    public static int Compare(RecordKey x, RecordKey y)
    {
        if (x.IsEmpty || y.IsEmpty)
            return x.IsEmpty.CompareTo(y.IsEmpty) * -1;

        var byType = string.CompareOrdinal(x.RecordType!.FullName, y.RecordType!.FullName);
        return byType != 0 ? byType : x.PrimaryKey.CompareTo(y.PrimaryKey);
    }

    public int CompareTo(RecordKey other) => Compare(this, other);

    public bool Equals(RecordKey other) => RecordType == other.RecordType && PrimaryKey == other.PrimaryKey;

    public override bool Equals(object? obj) => obj is RecordKey other && Equals(other);

    public override int GetHashCode() => ((RecordType?.GetHashCode() ?? 0) * 397) ^ PrimaryKey;

    public static bool operator ==(RecordKey left, RecordKey right) => left.Equals(right);

    public static bool operator !=(RecordKey left, RecordKey right) => !left.Equals(right);

    public override string ToString() => IsEmpty ? "{Empty Key}" : RecordType!.Name + "#" + PrimaryKey;
}
