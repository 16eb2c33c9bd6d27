using OblaRo.Collections;

namespace OblaRo.Models;

/// <summary>
/// Represents a root node in an <see cref="ITreeNode"/> hierarchy.
/// </summary>
public interface ITreeRoot : ITreeNode
{
    /// <summary>
    /// Clears selection across the whole tree.
    /// </summary>
    void ClearSelection();
    /// <summary>
    /// Replaces the current selection with the given nodes.
    /// </summary>
    void SetSelection(IReadOnlyArray<ITreeNode> nodes);
}
