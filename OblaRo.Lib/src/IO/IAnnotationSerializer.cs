namespace OblaRo.IO
{
    /// <summary>
    /// Serializer of the annotations (treatments) drawn on media.
    /// </summary>
    public interface IAnnotationSerializer : ISerializer
    {
    }
}
