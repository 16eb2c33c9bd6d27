
namespace OblaRo.Comparers;

public class BarcodeComparerBase: StringPartialMatchComparerBase, IEqualityComparer<string>
{
    public BarcodeComparerBase()
        : base(PartialMatchCriteria.IgnoreCase)
    {
    }

    /// <summary>
    /// Compares barcodes group by group and stops at the first group that differs. If all shared
    /// groups are equal, the barcode with fewer groups sorts first.
    /// </summary>
    public override int Compare(string? x, string? y)
    {
        /*
         * This comparer generates a lazy list of alphanumeric groupings so that as soon a mismatch is found
         * (sorting barcodes is a very common scenario and a mismatch will most likely be found quickly) the code is
         * quite efficient despite the generation of groupings which can reasonably be cached.
         */
        var gx = BarcodeHelper.GetAlphanumericGroupings(x);
        var gy = BarcodeHelper.GetAlphanumericGroupings(y);

        for (int ix = 0, iy = 0; ix < gx.Count && iy < gy.Count; ix++, iy++)
        {
            string groupX = gx[ix];
            string groupY = gy[iy];
            int result = BarcodeHelper.CompareAlphanumericGrouping(groupX, groupY);
            if (result != 0)
            {
                return result;
            }
        }

        if (gx.Count != gy.Count)
        {
            return Comparer<int>.Default.Compare(gx.Count, gy.Count);
        }

        return 0;
    }

    public bool Equals(string? x, string? y)
    {
        return Compare(x, y) == 0;
    }
    
    /// <summary>
    /// The hash uses the cleaned, case-insensitive barcode, so values that Compare treats as equal
    /// should hash alike. A null cleaned value hashes to 0.
    /// </summary>
    public int GetHashCode(string? x)
    {
        return BarcodeHelper.CleanBarcode(x, preserveBarcodeSeparators: false, preserveCapitalization: false)?.GetHashCode() ?? 0;
    }
}
