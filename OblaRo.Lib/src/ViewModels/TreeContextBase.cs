/*
 * Generic base context shared by the roots and nodes of one kind of tree. It creates them through
 * injected factories and passes itself, so each can reach the shared services. It also owns the
 * named long-running operations for loading, searching, updating and refreshing the selection.
 * SelectionMode changes raise both SelectionModeChanged and a property notification.
 */
using Humanizer;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Collections;
using Sys = System.Threading;

namespace OblaRo.ViewModels;

public abstract class TreeContextBase<TRoot, TRootData, TNode>
    : ViewModelContext, ITreeContext<TRoot, TRootData, TNode>
    where TRoot : class, ITreeRoot
    where TRootData : class
    where TNode : class, ITreeNode
{
    readonly Func<ITreeContext, TRoot> _rootFactory;
    readonly Func<ITreeContext, TNode> _nodeFactory;
    TreeSelectionMode _selectionMode;

    public event EventHandler SelectionModeChanged;

    protected TreeContextBase(Func<ITreeContext, TRoot> rootFactory,
                              Func<ITreeContext, TNode> nodeFactory,
                              Func<IViewModel, IContextualMenuViewModel> contextualMenuModelFactory,
                              IWorkList workList,
                              Func<IDragDropListener> dropListenerFactory,
                              Func<IUndoService> undoServiceFactory,
                              IViewBoundCollectionFactory collectionFactory,
                              IClipboardService clipboard,
                              INavigationService navigationService,
                              ICommandManager commandManager,
                              IOblaRoContext oblaRoContext)
        : base(contextualMenuModelFactory, dropListenerFactory, undoServiceFactory, collectionFactory, clipboard, navigationService, commandManager, oblaRoContext)
    {
        _rootFactory = rootFactory;
        _nodeFactory = nodeFactory;

        // Operation names use the root data type's media label, or the type name when it has no
        // media type. For example, a type named Photo with no media type gives "Load Photos".
        var type = MediaRecord.GetMediaType(typeof(TRootData));
        var plural = type == default
                        ? typeof(TRootData).Name.Pluralize()
                        : type.GetLabel().Pluralize(true);

        // Update runs as a case-scoped operation. Load and search use the long-running dispatcher,
        // and the selection refresh is created without a dispatcher argument. All four report to
        // the same work list.
        UpdateOp = new CaseScopedOperation("Update " + plural, TaskDispatcher.LongRunning, workList);
        LoadOp = new WorkOperation("Load " + plural, TaskDispatcher.LongRunning, workList);
        SearchOp = new WorkOperation("Search " + plural, TaskDispatcher.LongRunning, workList);
        SelectionRefreshOp = new WorkOperation("Refresh Selected " + plural, workList);
    }

    public TRoot CreateRoot() => _rootFactory.Invoke(this);
    public TNode CreateNode() => _nodeFactory.Invoke(this);

    /// <summary>
    /// The non-generic interface members forward to the typed factories, so both kinds of caller
    /// get the same objects.
    /// </summary>
    ITreeRoot ITreeContext.CreateRoot() => CreateRoot();
    ITreeNode ITreeContext.CreateNode() => CreateNode();

    public WorkOperation LoadOp { get; }
    public CaseScopedOperation UpdateOp { get; }
    public WorkOperation SearchOp { get; }
    public WorkOperation SelectionRefreshOp { get; }

    public Type RootItemType => typeof(TRootData);

    public TreeSelectionMode SelectionMode
    {
        get => _selectionMode;
        set
        {
            if(!Notifier.SetProperty(ref _selectionMode, value))
                return;

            // The event fires before the property notification, and only when the mode actually
            // changed.
            Notifier.RaiseEvent(SelectionModeChanged);
            OnPropertyChanged(nameof(SelectionMode));
        }
    }

    /// <summary>
    /// Labels diagnostic output with the root data type's name.
    /// </summary>
    public override string ToString()
        => this.ToDiagnostic(RootItemType?.Name);
}
