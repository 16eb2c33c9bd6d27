using System.Runtime.CompilerServices;
using OblaRo.Models;

namespace OblaRo.Comparers;

/// <summary>
/// Records are equal when they are the same object, or when both are stored (a primary key above
/// zero) under the same <see cref="RecordKey"/>, as when one was read again from the database.
/// Unsaved records equal only themselves.
/// </summary>
public class RecordEqualityComparer<TRecord> : IEqualityComparer<TRecord> where TRecord : class, IRecord
{
    public static RecordEqualityComparer<TRecord> Default { get; } = new();

    public bool Equals(TRecord? x, TRecord? y)
    {
        if (ReferenceEquals(x, y))
            return true;

        if (x is null || y is null || x.PrimaryKey <= 0)
            return false;

        return x.RecordKey == y.RecordKey;
    }

    public int GetHashCode(TRecord obj) =>
        obj.PrimaryKey > 0 ? obj.RecordKey.GetHashCode() : RuntimeHelpers.GetHashCode(obj);
}

/// <summary>
/// <see cref="RecordEqualityComparer{TRecord}"/> for records of any type.
/// </summary>
public class RecordEqualityComparer : RecordEqualityComparer<IRecord>
{
    public new static RecordEqualityComparer Default { get; } = new();
}
