/*
 * Declares the audiovisual segment type, binding SegmentBase to SegmentAttributes, Audiovisual and
 * Clip with MediaType.AudiovisualSegment.
 */
using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.Models;

public class AudiovisualSegment : SegmentBase<AudiovisualSegment, SegmentAttributes, Audiovisual, Clip>
{
    public AudiovisualSegment(IDataContext dataContext) : base(MediaType.AudiovisualSegment, dataContext) { }
}
