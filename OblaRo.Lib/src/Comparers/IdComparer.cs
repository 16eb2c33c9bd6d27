/*
 * Compares identifiers by the inherited barcode rules, but only on the first piece that
 * SplitBarcode yields for each value.
 */
using System.Collections.Immutable;

namespace OblaRo.Comparers;

public class IdComparer : BarcodeComparerBase
{
    public static IdComparer Default { get; } = new IdComparer();

    public IdComparer()
    {
    }

    public override int Compare(string? x, string? y)
    {
        // With a null on either side, splitting is skipped and the base compares the raw values.
        if (x is null || y is null)
        {
            return base.Compare(x, y);
        }

        x = BarcodeHelper.SplitBarcode(x, 4, 1).FirstOrDefault();
        y = BarcodeHelper.SplitBarcode(y, 4, 1).FirstOrDefault();
        return base.Compare(x, y);
    }
}
