/*
 * Filters media records by the start of an attachment database id. It passes the field name
 * SourceId to the generic base and limits use to media types that carry attachments.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class MediaAttachmentDatabaseIdBeginsWithFilter : AttachmentDatabaseIdBeginsWithFilter<IMediaRecord>
{
    public MediaAttachmentDatabaseIdBeginsWithFilter (string value) : base("SourceId", value)
    { }
    
    public override IRecordFilter Clone () => new MediaAttachmentDatabaseIdBeginsWithFilter(Value);
    
    public override bool IsValidForSource (IRecordSource source)
    => source.IsSourceForAnyType(MediaRecord.TypesWithAttachments);
}
