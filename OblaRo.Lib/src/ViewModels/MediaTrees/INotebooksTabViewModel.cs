namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// The Notebooks tab of the media bar.
/// </summary>
public interface INotebooksTabViewModel : IMediaTabViewModel
{
}
