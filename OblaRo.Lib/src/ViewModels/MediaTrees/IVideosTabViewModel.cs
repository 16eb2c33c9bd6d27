namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// The tab of the media bar that lists audio-visual media.
/// </summary>
public interface IVideosTabViewModel : IMediaTabViewModel
{
}
