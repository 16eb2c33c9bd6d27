/*
 * Filters any media record type by text contained in its name, passing true as the base class's
 * second argument.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class MediaNameContainsFilter : NameContainsFilter<IMediaRecord>
{
    public MediaNameContainsFilter (string value) : base(value, true)
    { }
    
    public override IRecordFilter Clone () => new MediaNameContainsFilter(Value);
    
    public override bool IsValidForSource (IRecordSource source)
    => source.IsSourceForAnyType(MediaRecord.AllTypes);
}
