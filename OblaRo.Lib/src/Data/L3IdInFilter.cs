/*
 * Matches Limit records or L4 media whose L3Id is among the given ids, filtering on the L3Id
 * column. The parameterless constructor starts with an empty set, and Clone copies the current
 * values.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class L3IdInFilter : IntegerInRecordFilter
{
  #region Methods

  public override IRecordFilter Clone() => new L3IdInFilter(this.Values.ToArray());

  public override bool TryGetRecordValue(IRecord record, out int recordValue)
  {
    switch (record)
    {
      case Limit t:
        recordValue = t.L3Id;
        return true;

      case IL4Media l:
        recordValue = l.L3Id;
        return true;
    }
    recordValue = 0;
    return false;
  }

  public override bool IsValidForSource(IRecordSource source) => source.IsSourceForAnyType(typeof(Limit), MediaRecord.L4Types);

  #endregion Methods

  #region Constructors

  public L3IdInFilter() : this(Array.Empty<int>()) { }

  public L3IdInFilter(params int[] l3Ids) : base("L3Id", l3Ids) { }

  #endregion Constructors
}
