/*
 * Shared context for tree view models. It creates nodes and roots, exposes the search, load and
 * update operations and the root item type, and holds a selection mode whose changes raise
 * SelectionModeChanged. The generic forms narrow CreateNode and CreateRoot to typed results.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

public interface ITreeContext : IViewModelContext
{
    event EventHandler? SelectionModeChanged;

    ITreeNode CreateNode();

    ITreeRoot CreateRoot();

    WorkOperation SearchOp { get; }

    WorkOperation LoadOp { get; }

    CaseScopedOperation UpdateOp { get; }

    Type RootItemType { get; }

    TreeSelectionMode SelectionMode { get; set; }
}

/// <summary>
/// TNode is covariant (out), so an ITreeContext&lt;Derived&gt; can be used as an
/// ITreeContext&lt;Base&gt;.
/// </summary>
public interface ITreeContext<out TNode> : ITreeContext
where TNode : class, ITreeNode
{
    /// <summary>
    /// The new modifier narrows the non-generic CreateNode to TNode, so implementers supply both.
    /// </summary>
    new TNode CreateNode();
}

/// <summary>
/// TRootData appears in no member here and is invariant, while TRoot and TNode are covariant.
/// </summary>
public interface ITreeContext<out TRoot, TRootData, out TNode> : ITreeContext<TNode>
where TRoot : class, ITreeRoot
where TRootData : class
where TNode : class, ITreeNode
{
    new TRoot CreateRoot();
}

/// <summary>
/// Values for ITreeContext.SelectionMode, with None as the default 0 value.
/// </summary>
public enum TreeSelectionMode
{
    None,
    Single,
    Siblings,
    Any
}
