namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Root of the designation lists tree: a record tree root whose items are designation tree items.
/// </summary>
public interface IDesignationsTreeItemRootViewModel : IDesignationsTreeItemViewModel, ITreeRecordRootViewModel
{
}
