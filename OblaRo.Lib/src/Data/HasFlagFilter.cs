/*
 * Tests a notebook's Flags bitwise in memory and builds a bit-flag expression on the same field
 * for the database query.
 */
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Passes the notebooks that have every bit of the given flags set.
/// </summary>
public sealed class HasFlagFilter : RecordFilterBase<int>
{
    public HasFlagFilter(NotebookFlags flags) : base("Flags", (int)flags) { }

    public override IRecordFilter Clone() => new HasFlagFilter((NotebookFlags)Value);

    public override bool TryGetRecordValue(IRecord record, out int recordValue)
    {
        recordValue = (int)((record as Notebook)?.Flags ?? NotebookFlags.None);
        return record is Notebook;
    }

    /// <summary>
    /// For Value 0b0101, a record with 0b0111 passes and one with 0b0100 does not; with no flags
    /// set in Value, every notebook passes.
    /// </summary>
    public override bool IsValueMatch(int recordValue) => (recordValue & Value) == Value;

    public override string ToDataExpression(IDataExpressionProvider exp) => exp.FilterNumericBitFlag(FieldName, Value, true);

    public override bool IsValidForSource(IRecordSource? source) => source?.IsSourceForType<Notebook>() == true;
}
