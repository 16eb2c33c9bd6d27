/*
 * Filters media records whose attachment database id, under the field name SourceId, is one of a
 * set of values given as DatabaseId or as string.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class MediaAttachmentDatabaseIdInFilter : AttachmentDatabaseIdInFilter<IMediaRecord>
{
    public MediaAttachmentDatabaseIdInFilter (params DatabaseId[] matchValues) : base("SourceId", matchValues)
    { }
    
    public MediaAttachmentDatabaseIdInFilter (params string[] matchValues) : base("SourceId", matchValues)
    { }
    
    /// <summary>
    /// The clone is built from a copy of the current values.
    /// </summary>
    public override IRecordFilter Clone () => new MediaAttachmentDatabaseIdInFilter(Values.ToArray());
    
    public override bool IsValidForSource (IRecordSource source)
    => source.IsSourceForAnyType(MediaRecord.TypesWithAttachments);
}
