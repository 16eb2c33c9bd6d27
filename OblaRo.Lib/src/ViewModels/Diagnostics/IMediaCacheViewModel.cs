namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// A pane listing the media and drawings held in the media cache.
/// </summary>
public interface IMediaCacheViewModel : IDockableViewModel
{
}
