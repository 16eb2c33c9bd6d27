/*
 * Filters change records with a not-equal test on the ChangedBy user id, so changes made by the
 * given user are dropped. Only RecordSourceChange records supply a value.
 */
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Passes the change records made by any user but the given one.
/// </summary>
public sealed class NotChangedByFilter : IntegerInequalityRecordFilter
{
    public NotChangedByFilter(int userId) : base("ChangedBy", ComparisonOperator.NotEqualTo, userId) { }

    public override IRecordFilter Clone() => new NotChangedByFilter(Value);

    public override bool TryGetRecordValue(IRecord record, out int recordValue)
    {
        // Other record types return false here, so they carry no ChangedBy value.
        if (record is not RecordSourceChange change)
        {
            recordValue = 0;
            return false;
        }

        recordValue = change.ChangedBy;
        return true;
    }

    public override bool IsValidForSource(IRecordSource? source) => source?.IsSourceForType<RecordSourceChange>() == true;
}
