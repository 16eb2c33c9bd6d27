namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// A docked sidebar showing notebooks.
/// </summary>
public interface INotebooksSidebarViewModel : IMediaSidebarViewModel
{
}
