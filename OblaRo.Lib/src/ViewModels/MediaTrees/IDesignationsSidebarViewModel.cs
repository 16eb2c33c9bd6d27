namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// A docked sidebar showing designation lists.
/// </summary>
public interface IDesignationsSidebarViewModel : IMediaSidebarViewModel
{
}
