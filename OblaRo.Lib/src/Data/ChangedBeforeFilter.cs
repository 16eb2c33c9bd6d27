/*
 * Each change record's ChangedOn time is compared with the given time by a strict less-than, so a
 * change made at exactly that time is not passed.
 */
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Passes the change records made before the given time.
/// </summary>
public sealed class ChangedBeforeFilter : DateTimeInequalityRecordFilter
{
    public ChangedBeforeFilter(DateTime time) : base("ChangedOn", ComparisonOperator.LessThan, time) { }

    public override IRecordFilter Clone() => new ChangedBeforeFilter(Value);

    public override bool TryGetRecordValue(IRecord record, out DateTime recordValue)
    {
        // Any other record type fails, with the default time as its value.
        if (record is not RecordSourceChange change)
        {
            recordValue = default;
            return false;
        }

        recordValue = change.ChangedOn;
        return true;
    }

    public override bool IsValidForSource(IRecordSource? source) => source?.IsSourceForType<RecordSourceChange>() == true;
}
