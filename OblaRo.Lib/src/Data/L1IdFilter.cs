/*
 * Matches records whose L1Id equals a single id. Both Transcript and L2 media expose L1Id,
 * Transcript is checked first, and any other record gives no value.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class L1IdFilter : IntegerRecordFilter
{
  #region Methods

  public override IRecordFilter Clone() => new L1IdFilter(this.Value);

  public override bool TryGetRecordValue(IRecord record, out int recordValue)
  {
    switch (record)
    {
      case Transcript t:
        recordValue = t.L1Id;
        return true;

      case IL2Media l:
        recordValue = l.L1Id;
        return true;
    }
    recordValue = 0;
    return false;
  }

  public override bool IsValidForSource(IRecordSource source) => source.IsSourceForAnyType(typeof(Transcript), MediaRecord.L2Types);

  #endregion Methods

  #region Constructors

  public L1IdFilter(int l1Id) : base("L1Id", l1Id) { }

  #endregion Constructors
}
