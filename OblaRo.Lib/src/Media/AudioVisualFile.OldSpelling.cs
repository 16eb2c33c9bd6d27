/*
 * Audio-visual media file, registered as IAudioVisualFile with a new instance per dependency; its
 * constructor just passes the path and media context to the base.
 */
using OblaRo.Media;
using OblaRo.Services;
using System.Web;

namespace OblaRo.Media
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IAudioVisualFile))]
    public class AudioVisualFile : MediaFile<IAudioVisualMedia>, IAudioVisualFile
    {
        public AudioVisualFile(string path, IMediaContext mediaContext)
            : base(path, mediaContext)
        { }
    }
}
