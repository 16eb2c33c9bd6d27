namespace OblaRo.ViewModels;

/// <summary>
/// The dependencies of one tree item; each item gets its own.
/// </summary>
public interface ITreeItemContext : IViewModelContext
{
}
