namespace OblaRo.Models;

/// <summary>
/// Represents a link, which may be associated with a file. Links do
/// not have an inherent file like other media and instead always have
/// a designated attachment. Although the attachment is typically a
/// designation, it may be any type of media.
/// </summary>
public interface ILinkRecord : IL4Media, IRecordWithAttachment, IMediaRecord<LinkAttributes>
{
    /// <summary>
    /// Hides the base Attributes with the link-specific type.
    /// </summary>
    LinkAttributes Attributes { get; }
}
