/*
 * Filters any media record type by a name prefix; the matching is done in the generic name base
 * class.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class MediaNameBeginsWithFilter : NameBeginsWithFilter<IMediaRecord>
{
    public MediaNameBeginsWithFilter (string value) : base(value)
    { }
    
    public override IRecordFilter Clone () => new MediaNameBeginsWithFilter(Value);
    
    public override bool IsValidForSource (IRecordSource source)
    => source.IsSourceForAnyType(MediaRecord.AllTypes);
}
