/*
 * Registers a per-dependency IAudiovisualFile service that passes its path and media context
 * straight to MediaFile.
 */
namespace OblaRo.Media
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IAudiovisualFile))]
    public class AudiovisualFile
        : MediaFile<IAudiovisualMedia>, IAudiovisualFile
    {
        public AudiovisualFile(string path, IMediaContext mediaContext)
            : base(path, mediaContext)
        {
        }
    }
}
