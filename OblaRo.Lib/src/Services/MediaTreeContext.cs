#region

using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;

#endregion

namespace OblaRo.Services;

/// <summary>
/// Represents a context used to search an item tree.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IMediaTreeContext<>))]
public class MediaTreeContext<TRootData> : MediaTreeContextBase<ITreeRecordRootViewModel,
    TRootData, ITreeRecordViewModel>, IMediaTreeContext<TRootData>
    where TRootData : class, ICaseRecord
{
    /// <summary>
    /// Instantiates a new context.
    /// </summary>
    /// <param name="settings">The search settings.</param>
    /// <param name="rootFactory">A factory used to create the root view models.</param>
    /// <param name="nodeFactory">A factory used to create child view models.</param>
    /// <param name="recordSources">The record sources.</param>
    /// <param name="contextualMenuModelFactory">A factory used to create the contextual
    /// menu.</param>
    /// <param name="editModelFactory">A factory used to create edit models.</param>
    /// <param name="summaryModelFactory">A factory used to create summary models.</param>
    /// <param name="workList">A collection of work dispatched from this context.</param>
    /// <param name="dropListenerFactory">A factory used to create drop listeners.</param>
    /// <param name="undoServiceFactory">A factory used to create undo services.</param>
    /// <param name="clipboard">The desktop clipboard service.</param>
    /// <param name="navigationService">The navigation service.</param>
    /// <param name="commandManager">The command manager.</param>
    /// <param name="oblaRoContext">The context.</param>
    public MediaTreeContext(MediaTreeSettings settings,
        Func<IRecordSource, IMediaTreeContext, ITreeRecordRootViewModel> rootFactory,
        Func<IMediaTreeContext, ITreeRecordViewModel> nodeFactory,
        IRecordSources recordSources,
        Func<IViewModel, IMediaTreeContextualMenuViewModel> contextualMenuModelFactory,
        Func<ICaseContext, IEditRecordViewModel> editModelFactory,
        Func<IMediaSummaryViewModel> summaryModelFactory,
        IWorkList workList,
        Func<IDragDropListener> dropListenerFactory,
        Func<IUndoService> undoServiceFactory,
        IClipboardService clipboard,
        INavigationService navigationService,
        ICommandManager commandManager,
        IOblaRoContext oblaRoContext) : base(settings, rootFactory, nodeFactory, recordSources,
            contextualMenuModelFactory, editModelFactory, summaryModelFactory, workList,
            dropListenerFactory, undoServiceFactory, clipboard, navigationService, commandManager,
            oblaRoContext)
    {
    }

    /// <summary>
    /// Instantiates a new context.
    /// </summary>
    /// <param name="rootFactory">A factory used to create the root view models.</param>
    /// <param name="nodeFactory">A factory used to create child view models.</param>
    /// <param name="recordSources">The record sources.</param>
    /// <param name="contextualMenuModelFactory">A factory used to create the contextual
    /// menu.</param>
    /// <param name="editModelFactory">A factory used to create edit models.</param>
    /// <param name="summaryModelFactory">A factory used to create summary models.</param>
    /// <param name="workList">A collection of work dispatched from this context.</param>
    /// <param name="dropListenerFactory">A factory used to create drop listeners.</param>
    /// <param name="undoServiceFactory">A factory used to create undo services.</param>
    /// <param name="clipboard">The desktop clipboard service.</param>
    /// <param name="navigationService">The navigation service.</param>
    /// <param name="commandManager">The command manager.</param>
    /// <param name="oblaRoContext">The context.</param>
    public MediaTreeContext(
        Func<IRecordSource, IMediaTreeContext, ITreeRecordRootViewModel> rootFactory,
        Func<IMediaTreeContext, ITreeRecordViewModel> nodeFactory,
        IRecordSources recordSources,
        Func<IViewModel, IMediaTreeContextualMenuViewModel> contextualMenuModelFactory,
        Func<ICaseContext, IEditRecordViewModel> editModelFactory,
        Func<IMediaSummaryViewModel> summaryModelFactory,
        IWorkList workList,
        Func<IDragDropListener> dropListenerFactory,
        Func<IUndoService> undoServiceFactory,
        IClipboardService clipboard,
        INavigationService navigationService,
        ICommandManager commandManager,
        IOblaRoContext oblaRoContext) : base(rootFactory, nodeFactory, recordSources,
            contextualMenuModelFactory, editModelFactory, summaryModelFactory, workList,
            dropListenerFactory, undoServiceFactory, clipboard, navigationService, commandManager,
            oblaRoContext)
    {
    }
}

/// <summary>
/// Represents a context used to search an item tree.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IMediaTreeContext<,,>))]
public class MediaTreeContext<TRoot, TRootData, TNode> : MediaTreeContextBase<TRoot, TRootData, TNode>,
    IMediaTreeContext<TRoot, TRootData, TNode>
    where TRoot : class, ITreeRecordRootViewModel, TNode
    where TRootData : class, ICaseRecord
    where TNode : class, ITreeRecordViewModel
{
    /// <summary>
    /// Instantiates a new context.
    /// </summary>
    /// <param name="rootFactory">A factory used to create the root view models.</param>
    /// <param name="nodeFactory">A factory used to create child view models.</param>
    /// <param name="recordSources">The record sources.</param>
    /// <param name="contextualMenuModelFactory">A factory used to create the contextual
    /// menu.</param>
    /// <param name="renameRecordModelFactory">A factory used to create edit models.</param>
    /// <param name="summaryModelFactory">A factory used to create summary models.</param>
    /// <param name="workList">A collection of work dispatched from this context.</param>
    /// <param name="dropListenerFactory">A factory used to create drop listeners.</param>
    /// <param name="undoServiceFactory">A factory used to create undo services.</param>
    /// <param name="clipboard">The desktop clipboard service.</param>
    /// <param name="navigationService">The navigation service.</param>
    /// <param name="commandManager">The command manager.</param>
    /// <param name="oblaRoContext">The context.</param>
    public MediaTreeContext(Func<IRecordSource, IMediaTreeContext, TRoot> rootFactory,
        Func<IMediaTreeContext, TNode> nodeFactory,
        IRecordSources recordSources,
        Func<IViewModel, IMediaTreeContextualMenuViewModel> contextualMenuModelFactory,
        Func<ICaseContext, IEditRecordViewModel> renameRecordModelFactory,
        Func<IMediaSummaryViewModel> summaryModelFactory,
        IWorkList workList,
        Func<IDragDropListener> dropListenerFactory,
        Func<IUndoService> undoServiceFactory,
        IClipboardService clipboard,
        INavigationService navigationService,
        ICommandManager commandManager,
        IOblaRoContext oblaRoContext) : base(rootFactory, nodeFactory, recordSources,
            contextualMenuModelFactory, renameRecordModelFactory, summaryModelFactory,
            workList, dropListenerFactory, undoServiceFactory, clipboard, navigationService,
            commandManager, oblaRoContext)
    {
    }
}
