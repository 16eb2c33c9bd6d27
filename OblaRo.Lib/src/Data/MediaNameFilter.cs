/*
 * Filters any media record type by name through the generic name filter, also passing true as its
 * second argument.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class MediaNameFilter : NameFilter<IMediaRecord>
{
    public MediaNameFilter (string value) : base(value, true)
    { }
    
    public override IRecordFilter Clone () => new MediaNameFilter(Value);
    
    public override bool IsValidForSource (IRecordSource source)
    => source.IsSourceForAnyType(MediaRecord.AllTypes);
}
