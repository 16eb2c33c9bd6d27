/*
 * Filters L2 media records whose Bates number contains a given string. The base class gets the
 * field name and the search text, and this class reads each record's value.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class BatesNumberContainsFilter : StringContainsRecordFilter
{
    public BatesNumberContainsFilter (string batesNumber) : base(nameof(IL2Media.BatesNumber), batesNumber)
    { }
    
    public override IRecordFilter Clone () => new BatesNumberContainsFilter(Value);
    
    public override bool TryGetRecordValue (IRecord record, out string recordValue)
    {
        if (record is not IL2Media recordL2Media)
        {
            recordValue = string.Empty;
            return false;
        }
        
        // A null Bates number becomes an empty string, so an L2 record always yields a value.
        recordValue = recordL2Media.BatesNumber ?? string.Empty;
        return true;
    }
    
    public override bool IsValidForSource (IRecordSource source)
    => source.IsSourceForAnyType(MediaRecord.L2Types);
}
