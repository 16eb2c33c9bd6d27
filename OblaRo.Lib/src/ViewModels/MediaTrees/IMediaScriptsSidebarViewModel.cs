namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// A docked sidebar showing media scripts.
/// </summary>
public interface IMediaScriptsSidebarViewModel : IMediaSidebarViewModel
{
}
