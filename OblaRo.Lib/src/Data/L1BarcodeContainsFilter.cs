/*
 * Filters L1 media by whether the ID column contains a given barcode text. Records that are not
 * IL1Media give no value, and a null Id is tested as an empty string.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class L1BarcodeContainsFilter : StringContainsRecordFilter
{
  #region Methods

  public override IRecordFilter Clone() => new L1BarcodeContainsFilter(this.Value);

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

  #endregion Methods

  #region Constructors

  public L1BarcodeContainsFilter(string l1Barcode) : base("ID", l1Barcode) { }

  #endregion Constructors
}
