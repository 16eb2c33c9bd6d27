/*
 * Image load parameters: the source file and a stamp name to suppress.
 */
namespace OblaRo.Media;

public interface IImageParameters : IMediaParameters
{
    IImageableFile Source { get; }
    string SuppressStampsWithName { get; }
}
