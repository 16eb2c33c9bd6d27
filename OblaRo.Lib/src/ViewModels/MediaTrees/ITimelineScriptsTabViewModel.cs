namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// The Timelines tab of the media bar.
/// </summary>
public interface ITimelineScriptsTabViewModel : IMediaTabViewModel
{
}
