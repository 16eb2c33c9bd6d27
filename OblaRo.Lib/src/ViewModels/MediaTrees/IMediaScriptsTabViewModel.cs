namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// The Media Scripts tab of the media bar.
/// </summary>
public interface IMediaScriptsTabViewModel : IMediaTabViewModel
{
}
