namespace OblaRo.ViewModels;

/// <summary>
/// An item shown in a tree in place of items that are still loading; its node cannot be selected.
/// </summary>
public interface ITreeNodeItemPlaceholder
{
}
