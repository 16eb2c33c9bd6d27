/*
 * Supplies a shared default instance of the inherited barcode comparison, unchanged.
 */
using System.Collections.Immutable;

namespace OblaRo.Comparers;

public class BarcodeComparer : BarcodeComparerBase
{
    public static BarcodeComparer Default { get; } = new BarcodeComparer();

    public BarcodeComparer()
    {
    }
}
