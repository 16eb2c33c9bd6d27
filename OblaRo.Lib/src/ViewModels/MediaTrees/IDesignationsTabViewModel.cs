namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// The Designations tab of the media bar.
/// </summary>
public interface IDesignationsTabViewModel : IMediaTabViewModel
{
}
