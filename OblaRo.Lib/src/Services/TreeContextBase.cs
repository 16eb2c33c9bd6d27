/*
 * Acts as the shared context of a tree view. It creates root and node view models through injected
 * factories and passes itself to them, so each one can reach back to it. It also owns the four
 * work operations for loading, updating, searching and refreshing the selection, whose labels come
 * from the root data type. Changes to the selection mode are announced both as an event and as a
 * property change.
 */
using Humanizer;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Services;

public interface ITreeContext : IViewModelContext
{
    public Type RootItemType { get; }

    TreeSelectionMode SelectionMode { get; set; }

    event EventHandler? SelectionModeChanged;

    ITreeRoot CreateRoot();
    ITreeNode CreateNode();

    WorkOperation LoadOp { get; }
    CaseScopedOperation UpdateOp { get; }
    WorkOperation SearchOp { get; }
    WorkOperation SelectionRefreshOp { get; }
}

public interface ITreeContext<TNode> : ITreeContext
    where TNode : class, ITreeNode
{
    /// <summary>
    /// Hides the untyped CreateNode so that callers holding the generic interface get a TNode
    /// directly.
    /// </summary>
    new TNode CreateNode();
}

public interface ITreeContext<TRoot, TRootData, TNode> : ITreeContext<TNode>
    where TRoot : class, ITreeRoot
    where TRootData : class
    where TNode : class, ITreeNode
{
    new TRoot CreateRoot();
}

public abstract class TreeContextBase<TRoot, TRootData, TNode> : ViewModelContext
    , ITreeContext<TRoot, TRootData, TNode>
    where TRoot : class, ITreeRoot
    where TRootData : class
    where TNode : class, ITreeNode

{
    private readonly Func<ITreeContext, TRoot> _rootFactory;
    private readonly Func<ITreeContext, TNode> _nodeFactory;

    public event EventHandler? SelectionModeChanged;

    protected TreeContextBase(Func<ITreeContext, TRoot> rootFactory, Func<ITreeContext, TNode> nodeFactory, Func<IViewModel, IContextualMenuViewModel> contextualMenuModelFactory, IWorkList workList, Func<IDragDropListener> dropListenerFactory, Func<IUndoService> undoServiceFactory, IClipboardService clipboard, INavigationService navigationService, ICommandManager commandManager, IOblaRoContext oblaRoContext)
    : base(contextualMenuModelFactory, dropListenerFactory, undoServiceFactory, clipboard, navigationService, commandManager, oblaRoContext)
    {
        _rootFactory = rootFactory;
        _nodeFactory = nodeFactory;

        // For example, if TRootData has no media type and is named Photo, rootName becomes Photos
        // and the load operation is labelled "Load Photos"; otherwise the media type's label is
        // pluralized instead.
        var rootDataType = MediaRecord.GetMediaType(typeof(TRootData));
        var rootName = rootDataType is not MediaType.None
            ? rootDataType.GetLabel().Pluralize()
            : typeof(TRootData).Name.Pluralize();

        UpdateOp = new CaseScopedOperation($"Update {rootName}", TaskDispatcher.LongRunning, workList);
        LoadOp = new WorkOperation($"Load {rootName}", TaskDispatcher.LongRunning, workList);
        SearchOp = new WorkOperation($"Search {rootName}", TaskDispatcher.LongRunning, workList);
        // Unlike the other three operations, this one is not given TaskDispatcher.LongRunning.
        SelectionRefreshOp = new WorkOperation($"Refresh Selected {rootName}", workList);
    }

    public TRoot CreateRoot() => _rootFactory(this);
    public TNode CreateNode() => _nodeFactory(this);
    /// <summary>
    /// These explicit implementations send the untyped interface calls to the typed factories, so
    /// both paths create the same kind of object.
    /// </summary>
    ITreeRoot ITreeContext.CreateRoot() => CreateRoot();
    ITreeNode ITreeContext.CreateNode() => CreateNode();

    public WorkOperation LoadOp { get; }
    public CaseScopedOperation UpdateOp { get; }
    public WorkOperation SearchOp { get; }
    public WorkOperation SelectionRefreshOp { get; }

    public Type RootItemType => typeof(TRootData);

    TreeSelectionMode _selectionMode;
    public TreeSelectionMode SelectionMode
    {
        get => _selectionMode;
        set
        {
            // SetProperty returns false when the value is unchanged, and then neither the event
            // nor the property notification fires.
            if (!Notifier.SetProperty(ref _selectionMode, value, out _, true, nameof(SelectionMode)))
                return;

            Notifier.RaiseEvent(SelectionModeChanged, false);
            OnPropertyChanged(nameof(SelectionMode));
        }
    }

    /// <summary>
    /// Labels the diagnostic text with the name of the root data type.
    /// </summary>
    public override string ToString() => this.ToDiagnostic(RootItemType?.Name);
}
