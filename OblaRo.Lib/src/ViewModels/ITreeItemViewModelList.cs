using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels;

/// <summary>
/// The child nodes of a tree item, with their selection, expansion and descendants.
/// </summary>
public interface ITreeItemViewModelList : ITreeNodeList
{
    event EventHandler<CollectionChangeEventArgs>? ItemsChanged;

    event EventHandler<CollectionChangeEventArgs<ITreeNode>>? DescendantCollectionChanged;

    event EventHandler? ExpandedDescendantCollectionChanged;

    event EventHandler? SelectedDescendantCollectionChanged;

    event EventHandler<BringIntoViewRequestEventArgs>? BringDescendantIntoViewRequested;

    void ClearAll();

    void ClearSelection();

    /// <summary>
    /// The index of the node among the children, or -1.
    /// </summary>
    int IndexOf(ITreeNode node);

    ITreeContext TreeContext { get; }
}
