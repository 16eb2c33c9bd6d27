/*
 * Matches child media records by barcode id. Each supported media interface exposes BarcodeId on
 * its own, so the value is read by switching over the three interfaces, and the filter applies
 * only to sources that serve child media types.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class BarcodeIdFilter : IntegerRecordFilter
{
    public BarcodeIdFilter (int barcodeId) : base(nameof(IChildMediaRecord.BarcodeId), barcodeId)
    { }
    
    public override IRecordFilter Clone () => new BarcodeIdFilter(Value);
    
    public override bool TryGetRecordValue (IRecord record, out int recordValue)
    {
        // Records of any other type yield no value: the out parameter gets 0 and the method
        // returns false.
        switch (record)
        {
            case IL2Media recordL2Media:
                recordValue = recordL2Media.BarcodeId;
                return true;
            case IL3Media recordL3Media:
                recordValue = recordL3Media.BarcodeId;
                return true;
            case IL4Media recordL4Media:
                recordValue = recordL4Media.BarcodeId;
                return true;
            default:
                recordValue = 0;
                return false;
        }
    }
    
    public override bool IsValidForSource (IRecordSource source)
    => source.IsSourceForAnyType(MediaRecord.ChildTypes);
}
