using OblaRo.Models;

namespace OblaRo.Collections;

/// <summary>
/// The child nodes of a tree node, built from the node's items, with the expanded and selected
/// nodes of the whole subtree.
/// </summary>
public interface ITreeNodeList : IHasReadOnly<ITreeNode>, System.Collections.ICollection
{
    IReadOnlyArray<ITreeNode> Descendants { get; }

    IReadOnlyArray<ITreeNode> ExpandedDescendants { get; }

    IReadOnlyArray<ITreeNode> SelectedDescendants { get; }

    IReadOnlyObservableList<IHierarchic> Items { get; }

    void SetSelection(IReadOnlyArray<ITreeNode> items, CancellationToken token = default);
}
