namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// A docked sidebar showing timelines.
/// </summary>
public interface ITimelineScriptsSidebarViewModel : IMediaSidebarViewModel
{
}
