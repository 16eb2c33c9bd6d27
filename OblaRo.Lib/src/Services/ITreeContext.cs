/*
 * Contract for tree view models. It creates nodes and roots, exposes search, load and update
 * operations, and holds a selection mode that has a change event. Generic variants narrow
 * CreateNode and CreateRoot to specific node and root types through covariant out parameters,
 * hiding the base members with new.
 */
using System;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Services;

public enum TreeSelectionMode
{
    None,
    Single,
    Siblings,
    Any
}

public interface ITreeContext : IViewModelContext
{
    ITreeNode CreateNode();
    ITreeRoot CreateRoot();
    
    WorkOperation SearchOp { get; }
    WorkOperation LoadOp { get; }
    CaseScopedOperation UpdateOp { get; }
    
    Type RootItemType { get; }
    TreeSelectionMode SelectionMode { get; set; }
    
    event EventHandler SelectionModeChanged;
}

public interface ITreeContext<out TNode> : ITreeContext where TNode : class, ITreeNode
{
    new TNode CreateNode();
}

public interface ITreeContext<out TRoot, TRootData, out TNode> : ITreeContext<TNode> where TRoot : class, ITreeRoot where TRootData : class where TNode : class, ITreeNode
{
    new TRoot CreateRoot();
}
