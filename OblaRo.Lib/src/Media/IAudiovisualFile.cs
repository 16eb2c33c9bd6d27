using OblaRo.Graphics.Animation;

namespace OblaRo.Media;

/// <summary>
/// A video or audio file, which opens as <see cref="IAudiovisualMedia"/>.
/// </summary>
public interface IAudiovisualFile : IMediaFile<IAudiovisualMedia>
{
}

/// <summary>
/// Defines an interface to a video or audio media file, played through its timeline.
/// </summary>
/// <remarks>Kept in this file: a file named after it would clash with IAudioVisualMedia.cs where
/// file names are compared without case.</remarks>
public interface IAudiovisualMedia : IMedia<IAudiovisualParameters, IAudiovisualInfo>, ITimeline, ICanClone<IAudiovisualMedia>
{
}
