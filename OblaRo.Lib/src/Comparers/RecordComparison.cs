/*
 * Builds record comparisons for a chosen MediaSortField, each falling back to primary-key order on
 * a tie, so sorting gives a repeatable order. A field that a record's type lacks reads as null, or
 * as 0 for display order, and Nullable.Compare puts null before any value.
 */
using OblaRo.Models;

namespace OblaRo.Comparers;

/// <summary>
/// Orders of records by one of the media sort fields. Records equal in the field keep the order
/// of their primary keys.
/// </summary>
public static class RecordComparison
{
    public static int ComparePrimaryKey(IRecord x, IRecord y) => x.PrimaryKey.CompareTo(y.PrimaryKey);

    public static int CompareDisplayOrderAscending(IRecord x, IRecord y)
        => ThenByPrimaryKey(DisplayOrder(x).CompareTo(DisplayOrder(y)), x, y);

    public static IComparer<IRecord> GetComparer(MediaSortField field, bool descending = false)
        => Comparer<IRecord>.Create(GetComparison(field, descending));

    public static Comparison<IRecord> GetComparison(MediaSortField field, bool descending = false)
    {
        // Any field not matched here compares by primary key alone.
        Comparison<IRecord> comparison = field switch
        {
            MediaSortField.Text => (x, y) => StringComparer.CurrentCultureIgnoreCase.Compare(x.GetLabel(), y.GetLabel()),
            MediaSortField.Created => (x, y) => Nullable.Compare((x as ICaseRecord)?.CreatedOn, (y as ICaseRecord)?.CreatedOn),
            MediaSortField.Modified => (x, y) => Nullable.Compare(Modified(x), Modified(y)),
            MediaSortField.DisplayOrder => (x, y) => DisplayOrder(x).CompareTo(DisplayOrder(y)),
            MediaSortField.TreePosition => CompareTreePosition,
            MediaSortField.Barcode => (x, y) => BarcodeComparer.Default.Compare((x as IMediaRecord)?.Barcode, (y as IMediaRecord)?.Barcode),
            MediaSortField.Name => (x, y) => StringComparer.CurrentCultureIgnoreCase.Compare((x as ICaseRecord)?.Name, (y as ICaseRecord)?.Name),
            MediaSortField.AdmittedDate => (x, y) => Nullable.Compare((x as IMediaRecord)?.AdmittedOn, (y as IMediaRecord)?.AdmittedOn),
            _ => ComparePrimaryKey,
        };

        // Descending swaps x and y for both the field and the tie-break: two records with equal
        // labels and keys 3 and 7 come out 7, then 3.
        return descending
            ? (x, y) => ThenByPrimaryKey(comparison(y, x), y, x)
            : (x, y) => ThenByPrimaryKey(comparison(x, y), x, y);
    }

    /// <summary>
    /// Media by their place in the media tree (their hierarchical media id); other records by
    /// display order.
    /// </summary>
    private static int CompareTreePosition(IRecord x, IRecord y)
        => x is IMediaRecord mx && y is IMediaRecord my
            ? MediaIdComparer.Default.Compare(mx.MediaId, my.MediaId)
            : DisplayOrder(x).CompareTo(DisplayOrder(y));

    /// <summary>
    /// A record that is not a child record counts as display order 0, so it ties with children
    /// whose order is 0.
    /// </summary>
    private static int DisplayOrder(IRecord record) => (record as IChildRecord)?.DisplayOrder ?? 0;

    /// <summary>
    /// A case record that was never modified falls back to its creation time; any other record
    /// gives null.
    /// </summary>
    private static DateTime? Modified(IRecord record)
        => record is ICaseRecord c ? c.ModifiedOn ?? c.CreatedOn : null;

    private static int ThenByPrimaryKey(int result, IRecord x, IRecord y)
        => result != 0 ? result : ComparePrimaryKey(x, y);
}
