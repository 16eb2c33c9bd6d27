/*
 * Matches records whose L2Id equals a single id, read from Limit records or from L3 media. Limit
 * is checked first, and other records give no value.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class L2IdFilter : IntegerRecordFilter
{
  #region Methods

  public override IRecordFilter Clone() => new L2IdFilter(this.Value);

  public override bool TryGetRecordValue(IRecord record, out int recordValue)
  {
    switch (record)
    {
      case Limit t:
        recordValue = t.L2Id;
        return true;

      case IL3Media l:
        recordValue = l.L2Id;
        return true;
    }
    recordValue = 0;
    return false;
  }

  public override bool IsValidForSource(IRecordSource source) => source.IsSourceForAnyType(typeof(Limit), MediaRecord.L3Types);

  #endregion Methods

  #region Constructors

  public L2IdFilter(int l2Id) : base("L2Id", l2Id) { }

  #endregion Constructors
}
