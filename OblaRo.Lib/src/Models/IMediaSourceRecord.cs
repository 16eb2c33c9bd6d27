namespace OblaRo.Models;

/// <summary>
/// A child media record that holds the media file itself, such as a page or an audiovisual
/// segment; the records below it are shown from its file.
/// </summary>
public interface IMediaSourceRecord : IMediaRecordWithFile, IChildMediaRecord
{
}
