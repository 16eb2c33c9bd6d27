/*
 * Concrete audiovisual media record that binds the generic base to MediaAttributes and
 * AudiovisualSegment children, and fixes its media type to Audiovisual.
 */
using OblaRo.Data;
using OblaRo.Media;

namespace OblaRo.Models;

public class Audiovisual: AudiovisualBase<Audiovisual, MediaAttributes, AudiovisualSegment>, IMediaRecordWithFile<IAudiovisualFile>
{
    public Audiovisual(IDataContext dataContext) : base(MediaType.Audiovisual, dataContext)
    {
    }
}
