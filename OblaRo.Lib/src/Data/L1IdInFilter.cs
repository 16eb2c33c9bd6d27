/*
 * Set form of L1IdFilter that matches Transcript or L2 media records whose L1Id is among the given
 * ids. The parameterless constructor starts with an empty set, and Clone copies the current
 * values.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class L1IdInFilter : IntegerInRecordFilter
{
  #region Methods

  public override IRecordFilter Clone() => new L1IdInFilter(this.Values.ToArray());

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

  public L1IdInFilter() : this(Array.Empty<int>()) { }

  public L1IdInFilter(params int[] l1Ids) : base("L1Id", l1Ids) { }

  #endregion Constructors
}
