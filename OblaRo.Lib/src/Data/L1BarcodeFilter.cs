/*
 * Matches L1 media whose ID equals one barcode, compared with IdComparer.Default instead of plain
 * string equality. Unlike the begins-with and contains filters, a null Id is passed on as null,
 * and a MediaId is reduced to its Id string.
 */
using OblaRo.Models;
using OblaRo.Comparers;

namespace OblaRo.Data;

public sealed class L1BarcodeFilter : StringRecordFilter
{
  #region Methods

  public override IRecordFilter Clone() => new L1BarcodeFilter(this.Value);

  public override bool TryGetRecordValue(IRecord record, out string? recordValue)
  {
    if (record is not IL1Media l)
    {
      recordValue = default;
      return false;
    }
    recordValue = l.Id;
    return true;
  }

  public override bool IsValidForSource(IRecordSource source) => source.IsSourceForAnyType(MediaRecord.L1Types);

  public override IComparer<string?>? Comparer => IdComparer.Default;

  #endregion Methods

  #region Constructors

  public L1BarcodeFilter(MediaId id) : base("ID", id.Id) { }

  public L1BarcodeFilter(string? l1Barcode) : base("ID", l1Barcode) { }

  #endregion Constructors
}
