using OblaRo.Collections;

namespace OblaRo.Models;

/// <summary>
/// Represents a record with an attachment. An attachment is set through
/// the <see cref="Attachment"/> property. Use
/// <see cref="IsAttachmentRequired"/> to specify if the attachment is required.
/// </summary>
public interface IRecordWithAttachment : ICaseRecord
{
    /// <summary>
    /// Gets the database ID of the attached media.
    /// </summary>
    DatabaseId AttachmentDatabaseId { get; }

    /// <summary>
    /// Gets the attached type.
    /// </summary>
    IMediaRecord? Attachment { get; set; }

    /// <summary>
    /// Indicates whether this instance must have an assigned <see cref="Attachment"/>
    /// to be considered valid in the system.
    /// </summary>
    bool IsAttachmentRequired { get; }
}
