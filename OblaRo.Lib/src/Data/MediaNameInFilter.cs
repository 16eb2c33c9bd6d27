/*
 * Filters any media record type whose name is one of the given values; Clone passes a copy of
 * those values.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class MediaNameInFilter : NameInFilter<IMediaRecord>
{
    public MediaNameInFilter (params string[] values) : base(values)
    { }
    
    public override IRecordFilter Clone () => new MediaNameInFilter(Values.ToArray());
    
    public override bool IsValidForSource (IRecordSource source)
    => source.IsSourceForAnyType(MediaRecord.AllTypes);
}
