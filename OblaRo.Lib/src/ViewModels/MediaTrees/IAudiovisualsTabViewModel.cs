namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// The Audiovisuals tab of the media bar.
/// </summary>
public interface IAudiovisualsTabViewModel : IMediaTabViewModel
{
}
