using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Passes the records of type <typeparamref name="TRecord"/> whose attachment database id begins
/// with the value, such as the descendants of one media ("12." for media 12).
/// </summary>
public abstract class AttachmentDatabaseIdBeginsWithFilter<TRecord> : StringBeginsWithRecordFilter
    where TRecord : class, IRecord
{
    protected AttachmentDatabaseIdBeginsWithFilter(string fieldName, string value) : base(fieldName, value) { }

    public override bool TryGetRecordValue(IRecord record, out string? recordValue)
    {
        if (record is not TRecord || record is not IRecordWithAttachment withAttachment)
        {
            recordValue = string.Empty;
            return false;
        }

        recordValue = withAttachment.AttachmentDatabaseId.ToString();
        return true;
    }

    public override bool IsValidForSource(IRecordSource? source) => source?.IsSourceForType<TRecord>() == true;
}
