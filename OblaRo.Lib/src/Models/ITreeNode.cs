using OblaRo.Collections;

namespace OblaRo.Models;

/// <summary>
/// Represents an item in an <see cref="ITreeRoot"/> hierarchy.
/// </summary>
public interface ITreeNode : IAncestor<ITreeNode>, IChild<ITreeNode>, IHasDescendants, ISelectable, IDraggable, ICanAcceptDrop, IEquivalence
{
    /// <summary>
    /// Occurs when the value of the <see cref="IsExpanded"/> property is changing.
    /// </summary>
    event EventHandler? ExpandedChanging;

    /// <summary>
    /// Occurs when the value of the <see cref="IsExpanded"/> property is has been changed.
    /// </summary>
    event EventHandler? ExpandedChanged;

    /// <summary>
    /// Raised when IsExpandable changes, for example as children are added or cleared.
    /// </summary>
    event EventHandler? ExpandableChanged;

    /// <summary>
    /// Removes the child nodes but leaves the underlying Item untouched.
    /// </summary>
    void ClearChildren();

    /// <summary>
    /// Ties a new child node to this node and to the item it shows.
    /// </summary>
    void InitializeChild(ITreeNode child, IHierarchic item);

    /// <summary>
    /// When true, the node expands on its own as it is shown.
    /// </summary>
    bool AutoExpand { get; set; }
    bool IsExpandable { get; }
    bool IsExpanded { get; set; }

    /// <summary>
    /// Gets the nested "depth" level of this instance.
    /// </summary>
    int Level { get; }
    int ChildCount { get; }
    /// <summary>
    /// Null until the node is attached to a tree.
    /// </summary>
    ITreeRoot? Root { get; }
    /// <summary>
    /// The record or item this node displays; null for nodes with no item.
    /// </summary>
    IHierarchic? Item { get; }
    ITreeNodeList? Children { get; }

    /// <summary>
    /// Occurs when a descendant's <see cref="IsExpanded"/> property has changed.
    /// </summary>
    event EventHandler? ExpandedDescendantCollectionChanged;

    /// <summary>
    /// Occurs when a descendant's <see cref="ISelectable.IsSelected"/> property has changed.
    /// </summary>
    event EventHandler? SelectedDescendantCollectionChanged;

    /// <summary>
    /// Occurs when the instance undergoes a request to bring itself into view.
    /// </summary>
    /// <remarks>
    /// This method is raised by calling <see cref="BringIntoView"/>.
    /// </remarks>
    event EventHandler<BringIntoViewRequestEventArgs>? BringIntoViewRequested;

    /// <summary>
    /// Occurs when a descendant requests to become brought into view.
    /// </summary>
    event EventHandler<BringIntoViewRequestEventArgs>? BringDescendantIntoViewRequested;

    /// <summary>
    /// Raises BringIntoViewRequested; toTop asks for the node to be placed at the top of the view.
    /// </summary>
    void BringIntoView(bool toTop = false);
}
