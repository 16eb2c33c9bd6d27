namespace OblaRo.Media;

/// <summary>
/// A media file linked to the type of media it opens as.
/// </summary>
public interface IMediaFile<TMedia> : IMediaFile
    where TMedia : class, IMedia
{
}
