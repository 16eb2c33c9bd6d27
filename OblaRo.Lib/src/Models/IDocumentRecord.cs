using OblaRo.Media;

namespace OblaRo.Models;

/// <summary>
/// Represents a document record in the OblaRo application.
/// </summary>
public interface IDocumentRecord : IL1MediaWithFile, IMediaRecordWithFile<IImageableFile>, IAdmittableRecord
{
    /// <summary>
    /// Reports whether the document's file holds more than one page.
    /// </summary>
    bool IsMultiPageFile { get; }
    bool IsPdf { get; }
}
