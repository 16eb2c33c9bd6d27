/*
 * Attachment ids are turned into strings so that the base filter's string matching can compare
 * them with the id string read from each record.
 */
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Passes the records of type <typeparamref name="TRecord"/> whose attachment is one of the given
/// database ids.
/// </summary>
public abstract class AttachmentDatabaseIdInFilter<TRecord> : StringInRecordFilter
    where TRecord : class, IRecord
{
    protected AttachmentDatabaseIdInFilter(string fieldName, params DatabaseId[] matchValues)
        : base(fieldName, matchValues.Select(v => (string?)v.ToString())) { }

    protected AttachmentDatabaseIdInFilter(string fieldName, params string?[] matchValues)
        : base(fieldName, matchValues) { }

    public override bool TryGetRecordValue(IRecord record, out string? recordValue)
    {
        // Records of another type, or records without an attachment, fail with an empty value.
        if (record is not TRecord || record is not IRecordWithAttachment withAttachment)
        {
            recordValue = string.Empty;
            return false;
        }

        // Using the same ToString as the constructor keeps both sides of the comparison in one
        // format.
        recordValue = withAttachment.AttachmentDatabaseId.ToString();
        return true;
    }

    public override bool IsValidForSource(IRecordSource? source) => source?.IsSourceForType<TRecord>() == true;
}
