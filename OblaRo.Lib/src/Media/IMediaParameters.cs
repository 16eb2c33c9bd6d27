/*
 * Base media parameters: the source file and a desired vertical resolution.
 */
namespace OblaRo.Media;

public interface IMediaParameters : ICanClone<MediaParameters>
{
    IMediaFile Source { get; }
    int DesiredVerticalResolution { get; }
}
