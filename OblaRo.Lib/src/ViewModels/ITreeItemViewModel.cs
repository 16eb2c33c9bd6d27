/*
 * Tree node view model that links to its tree context, item context, parent and children, wraps an
 * IHierarchic item, and reports display name, read-only, active and child-loading state.
 */
using OblaRo.Models;

namespace OblaRo.ViewModels;

public interface ITreeItemViewModel :
    IItemViewModel,
    ITreeNode,
    INotify
{
    /// <summary>
    /// Returns the IParent that child items get as their parent.
    /// </summary>
    IParent GetParentForChildItems();

    void BringIntoView(bool toTop = false);

    /// <summary>
    /// Lets outside code raise a property-change notification by name.
    /// </summary>
    void RaisePropertyChanged(string propertyName);

    ITreeContext TreeContext { get; }

    ITreeItemContext ViewModelContext { get; }

    /// <summary>
    /// Nullable, so a node can have no parent.
    /// </summary>
    ITreeItemViewModel? Parent { get; }

    ITreeItemViewModelList Children { get; }

    IHierarchic Item { get; }

    /// <summary>
    /// Gets the name shown for this node.
    /// </summary>
    string? DisplayName { get; }

    bool IsReadOnly { get; }

    bool IsChildrenLoading { get; }

    bool IsActive { get; }
}
