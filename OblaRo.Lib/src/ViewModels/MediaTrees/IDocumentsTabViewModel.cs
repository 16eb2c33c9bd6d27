namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// The Documents tab of the media bar.
/// </summary>
public interface IDocumentsTabViewModel : IMediaTabViewModel
{
}
