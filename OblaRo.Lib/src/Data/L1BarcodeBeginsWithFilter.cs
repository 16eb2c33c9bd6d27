/*
 * Filters L1 media by whether the ID column begins with a given barcode. Records that are not
 * IL1Media give no value, and a null Id is tested as an empty string.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class L1BarcodeBeginsWithFilter : StringBeginsWithRecordFilter
{
  public override IRecordFilter Clone() => new L1BarcodeBeginsWithFilter(this.Value);

  public override bool TryGetRecordValue(IRecord record, out string recordValue)
  {
    if (record is not IL1Media l)
    {
      recordValue = String.Empty;
      return false;
    }
    recordValue = l.Id ?? String.Empty;
    return true;
  }

  public override bool IsValidForSource(IRecordSource source) => source.IsSourceForAnyType(MediaRecord.L1Types);

  public L1BarcodeBeginsWithFilter(string l1Barcode) : base("ID", l1Barcode) { }
}
