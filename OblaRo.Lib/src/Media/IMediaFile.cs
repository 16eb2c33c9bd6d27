/*
 * A file that also carries the media context used to work with it.
 */
using OblaRo.IO;

namespace OblaRo.Media;

public interface IMediaFile : IFile
{
    IMediaContext MediaContext { get; }
}
