namespace OblaRo.Models;

/// <summary>
/// Second-level media, such as a page or an audiovisual segment, that is the source of the media
/// it shows and whose children are annotations.
/// </summary>
public interface IAnnotateableRecord : IL2Media, IMediaSourceRecord
{
}
