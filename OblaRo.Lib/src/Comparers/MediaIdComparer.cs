using OblaRo.Models;

namespace OblaRo.Comparers;

/// <summary>
/// Orders media ids by root (its sortable, upper-cased form, so numbers sort by value), then by
/// the child ids level by level, then by level; equal when all of these are.
/// </summary>
public sealed class MediaIdComparer : IComparer<MediaId>, IEqualityComparer<MediaId>
{
    public static MediaIdComparer Default { get; } = new();

    public int Compare(MediaId x, MediaId y)
    {
        var result = string.CompareOrdinal(x.SortId, y.SortId);
        if (result == 0) result = x.L2BarcodeId.CompareTo(y.L2BarcodeId);
        if (result == 0) result = x.L3BarcodeId.CompareTo(y.L3BarcodeId);
        if (result == 0) result = x.L4BarcodeId.CompareTo(y.L4BarcodeId);
        if (result == 0) result = x.Level.CompareTo(y.Level);
        return result;
    }

    public bool Equals(MediaId x, MediaId y) => Compare(x, y) == 0;

    public int GetHashCode(MediaId id) => id.GetHashCode();
}
