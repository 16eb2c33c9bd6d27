/*
 * Compares the DisplayOrder of child records with a value; an operator given as a FilterOperator
 * is first mapped to the matching ComparisonOperator.
 */
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Compares the display order of child records with a value.
/// </summary>
public sealed class DisplayOrderFilter : IntegerInequalityRecordFilter
{
    public DisplayOrderFilter(FilterOperator op, int displayOrder) : this(ToComparison(op), displayOrder) { }

    public DisplayOrderFilter(ComparisonOperator op, int displayOrder) : base("DisplayOrder", op, displayOrder) { }

    /// <summary>
    /// Clone uses the ComparisonOperator constructor, so the stored operator is copied without
    /// being remapped.
    /// </summary>
    public override IRecordFilter Clone() => new DisplayOrderFilter(Operator, Value);

    public override bool TryGetRecordValue(IRecord record, out int recordValue)
    {
        // Records that are not child records fail, with 0 as their value.
        recordValue = (record as IChildRecord)?.DisplayOrder ?? 0;
        return record is IChildRecord;
    }

    /// <summary>
    /// Each listed FilterOperator maps to the ComparisonOperator of the same name; any other value
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    private static ComparisonOperator ToComparison(FilterOperator op) => op switch
    {
        FilterOperator.NotEqualTo => ComparisonOperator.NotEqualTo,
        FilterOperator.EqualTo => ComparisonOperator.EqualTo,
        FilterOperator.GreaterThan => ComparisonOperator.GreaterThan,
        FilterOperator.GreaterThanOrEqualTo => ComparisonOperator.GreaterThanOrEqualTo,
        FilterOperator.LessThan => ComparisonOperator.LessThan,
        FilterOperator.LessThanOrEqualTo => ComparisonOperator.LessThanOrEqualTo,
        _ => throw new ArgumentOutOfRangeException(nameof(op)),
    };
}
