/*
 * Matches L1 media whose ID is one of several barcodes, compared with IdComparer.Default. Records
 * that are not IL1Media give no value, and a null Id is tested as an empty string.
 */
using OblaRo.Models;
using OblaRo.Extensions;
using OblaRo.Comparers;

namespace OblaRo.Data;

public sealed class L1BarcodeInFilter : StringInRecordFilter
{
  #region Methods

  public override IRecordFilter Clone() => new L1BarcodeInFilter(this.Values.ToArray());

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

  public override IComparer<string?>? Comparer => IdComparer.Default;

  #endregion Methods

  #region Constructors

  public L1BarcodeInFilter(params string[] l1Barcodes) : base("ID", l1Barcodes) { }

  /// <summary>
  /// Each MediaId is converted with ToString before it is stored as a barcode string.
  /// </summary>
  public L1BarcodeInFilter(params MediaId[] l1Barcodes) : base("ID", l1Barcodes.SelectToArray(b => b.ToString())) { }

  #endregion Constructors
}
