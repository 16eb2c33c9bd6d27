/*
 * Base classes for media files: they pass the context's file manager to FileBase and keep the
 * context for derived types. The generic form also links the file to a media type through
 * IMediaFile<TMedia>.
 */
using OblaRo.IO;
using OblaRo.Threading;

namespace OblaRo.Media
{
    public abstract class MediaFile<TMedia> :
        MediaFile, IMediaFile<TMedia>
        where TMedia : class, IMedia
    {
        protected const int MinRotationSize = 1650;
        
        public MediaFile(string path, IMediaContext mediaContext) :
            base(path, mediaContext)
        { }
    }
    
    public abstract class MediaFile : FileBase
    {
        public MediaFile(string path, IMediaContext mediaContext) :
            base(path, mediaContext.FileManager)
        {
            MediaContext = mediaContext;
        }

        public IMediaContext MediaContext { get; }
    }
}
