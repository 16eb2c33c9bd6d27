using OblaRo.Comparers;
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Orders records by one field, ascending or descending.
/// </summary>
public class RecordOrder : IRecordOrder
{
    private readonly Comparison<IRecord> _ascending;

    public RecordOrder(string fieldName, Comparison<IRecord> ascending, bool isDescending = false)
    {
        FieldName = fieldName;
        IsDescending = isDescending;
        _ascending = ascending;
        Comparison = isDescending ? (x, y) => ascending(y, x) : ascending;
    }

    public string FieldName { get; }

    public bool IsDescending { get; }

    public Comparison<IRecord> Comparison { get; }

    public IRecordOrder Clone() => new RecordOrder(FieldName, _ascending, IsDescending);

    public string ToDataExpression(IDataExpressionProvider exp) => exp.Order(FieldName, IsDescending);

    /// <summary>
    /// Orders by the primary key of the source.
    /// </summary>
    public static RecordOrder ByPrimaryKey(IRecordSource source, bool descending = false)
        => new(source.FieldInfo.PrimaryKeyField.Name, (x, y) => x.PrimaryKey.CompareTo(y.PrimaryKey), descending);

    /// <summary>
    /// Orders child records by the key of their parent, then by their display order.
    /// </summary>
    public static RecordOrder ByParentKey(IRecordSource source, bool descending = false)
        => new(source.FieldInfo.ParentForeignKeyField!.Name, (x, y) => CompareParentKeys(x, y), descending);

    /// <summary>
    /// Orders child records by their display order; records of equal order keep their key order.
    /// </summary>
    public static RecordOrder ByDisplayOrder(bool descending = false)
        => new("DisplayOrder", CompareDisplayOrders, descending);

    /// <summary>
    /// Orders level-one media by their barcode (the ID field).
    /// </summary>
    public static RecordOrder ByL1Barcode(bool descending = false)
        => new("ID", (x, y) => IdComparer.Default.Compare((x as IL1Media)?.Id, (y as IL1Media)?.Id), descending);

    private static int CompareParentKeys(IRecord x, IRecord y)
    {
        var result = ((x as IChildRecord)?.ParentPrimaryKey ?? 0).CompareTo((y as IChildRecord)?.ParentPrimaryKey ?? 0);
        return result != 0 ? result : CompareDisplayOrders(x, y);
    }

    private static int CompareDisplayOrders(IRecord x, IRecord y)
    {
        var result = ((x as IChildRecord)?.DisplayOrder ?? 0).CompareTo((y as IChildRecord)?.DisplayOrder ?? 0);
        return result != 0 ? result : x.PrimaryKey.CompareTo(y.PrimaryKey);
    }
}
