/*
 * Set form of L2IdFilter that matches Limit or L3 media records whose L2Id is among the given ids.
 * The parameterless constructor starts with an empty set, and Clone copies the current values.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class L2IdInFilter : IntegerInRecordFilter
{
  #region Methods

  public override IRecordFilter Clone() => new L2IdInFilter(this.Values.ToArray());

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

  public L2IdInFilter() : this(Array.Empty<int>()) { }

  public L2IdInFilter(params int[] l2Ids) : base("L2Id", l2Ids) { }

  #endregion Constructors
}
