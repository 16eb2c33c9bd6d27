/*
 * Filters media records by whether their Bates number is one of a given set of strings. Only
 * records implementing IL2Media give a value, and a null Bates number is compared as an empty
 * string.
 */
using OblaRo.Models;
using OblaRo.Extensions;

namespace OblaRo.Data;

public sealed class BatesNumberInFilter : StringInRecordFilter
{
  public override IRecordFilter Clone() => new BatesNumberInFilter(Values.WhereNotNull().ToArray());

  public override bool TryGetRecordValue(IRecord record, out string recordValue)
  {
    if (record is not IL2Media l)
    {
      recordValue = String.Empty;
      return false;
    }
    recordValue = l.BatesNumber ?? String.Empty;
    return true;
  }

  public override bool IsValidForSource(IRecordSource source) => source.IsSourceForAnyType(MediaRecord.L2Types);

  public BatesNumberInFilter(params string[] batesNumbers) : base("BatesNumber", batesNumbers) { }
}
