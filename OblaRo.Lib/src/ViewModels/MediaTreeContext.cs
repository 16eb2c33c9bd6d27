/*
 * Declares generic media-tree context types that add no behaviour of their own: each constructor
 * forwards its dependencies unchanged, in the same order, to MediaTreeContextBase, which holds the
 * tree logic. MediaTreeContext<TRootData> fixes the root and node view models to
 * ITreeRecordRootViewModel and ITreeRecordViewModel, while MediaTreeContext<TRoot, TRootData,
 * TNode> lets the caller choose them. Both are registered against open generic interfaces, so a
 * closed interface type can be resolved for any type arguments that satisfy the constraints.
 */
using System;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.ViewModels;

/// <summary>
/// Registered against the open IMediaTreeContext&lt;&gt; with InstancePerDependency scope;
/// TRootData must be a reference type implementing ICaseRecord.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, 
                     typeof(IMediaTreeContext<>))]
public class MediaTreeContext<TRootData> : 
    MediaTreeContextBase<ITreeRecordRootViewModel, TRootData, ITreeRecordViewModel>, 
    IMediaTreeContext<TRootData>
    where TRootData : class, ICaseRecord
{
    /// <summary>
    /// Takes MediaTreeSettings as an extra first argument and hands it to the matching base
    /// constructor; the other fourteen dependencies pass through in declaration order.
    /// </summary>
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
                            IViewBoundCollectionFactory collectionFactory,
                            IClipboardService clipboard,
                            INavigationService navigationService,
                            ICommandManager commandManager,
                            IOblaRoContext oblaRoContext) :
        base(settings, 
             rootFactory, 
             nodeFactory, 
             recordSources,
             contextualMenuModelFactory, 
             editModelFactory, 
             summaryModelFactory,
             workList, 
             dropListenerFactory, 
             undoServiceFactory, 
             collectionFactory,
             clipboard, 
             navigationService, 
             commandManager, 
             oblaRoContext)
    {
    }

    /// <summary>
    /// Same dependencies without MediaTreeSettings, calling the base overload that takes none; the
    /// body is empty, so any setup happens in the base.
    /// </summary>
    public MediaTreeContext(Func<IRecordSource, IMediaTreeContext, ITreeRecordRootViewModel> rootFactory,
                            Func<IMediaTreeContext, ITreeRecordViewModel> nodeFactory,
                            IRecordSources recordSources,
                            Func<IViewModel, IMediaTreeContextualMenuViewModel> contextualMenuModelFactory,
                            Func<ICaseContext, IEditRecordViewModel> editModelFactory,
                            Func<IMediaSummaryViewModel> summaryModelFactory,
                            IWorkList workList,
                            Func<IDragDropListener> dropListenerFactory,
                            Func<IUndoService> undoServiceFactory,
                            IViewBoundCollectionFactory collectionFactory,
                            IClipboardService clipboard,
                            INavigationService navigationService,
                            ICommandManager commandManager,
                            IOblaRoContext oblaRoContext) :
        base(rootFactory, 
             nodeFactory, 
             recordSources,
             contextualMenuModelFactory, 
             editModelFactory, 
             summaryModelFactory,
             workList, 
             dropListenerFactory, 
             undoServiceFactory, 
             collectionFactory,
             clipboard, 
             navigationService, 
             commandManager, 
             oblaRoContext)
    {
    }
}

/// <summary>
/// The constraint TRoot : TNode makes the root view model a node type as well, and all three type
/// arguments must be reference types.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, 
                     typeof(IMediaTreeContext<,,>))]
public class MediaTreeContext<TRoot, TRootData, TNode> :
    MediaTreeContextBase<TRoot, TRootData, TNode>,
    IMediaTreeContext<TRoot, TRootData, TNode>
    where TRoot : class, ITreeRecordRootViewModel, TNode
    where TRootData : class, ICaseRecord
    where TNode : class, ITreeRecordViewModel
{
    /// <summary>
    /// rootFactory builds the root from a record source and this context, while nodeFactory builds
    /// nodes from the context alone. The fifth parameter is named renameRecordModelFactory here but
    /// has the same type and position as editModelFactory in the other constructors, so it fills
    /// the same base argument. This class offers no overload taking MediaTreeSettings.
    /// </summary>
    public MediaTreeContext(Func<IRecordSource, IMediaTreeContext, TRoot> rootFactory,
                            Func<IMediaTreeContext, TNode> nodeFactory,
                            IRecordSources recordSources,
                            Func<IViewModel, IMediaTreeContextualMenuViewModel> contextualMenuModelFactory,
                            Func<ICaseContext, IEditRecordViewModel> renameRecordModelFactory,
                            Func<IMediaSummaryViewModel> summaryModelFactory,
                            IWorkList workList,
                            Func<IDragDropListener> dropListenerFactory,
                            Func<IUndoService> undoServiceFactory,
                            IViewBoundCollectionFactory collectionFactory,
                            IClipboardService clipboard,
                            INavigationService navigationService,
                            ICommandManager commandManager,
                            IOblaRoContext oblaRoContext) :
        base(rootFactory, 
             nodeFactory, 
             recordSources,
             contextualMenuModelFactory, 
             renameRecordModelFactory, 
             summaryModelFactory,
             workList, 
             dropListenerFactory, 
             undoServiceFactory, 
             collectionFactory,
             clipboard, 
             navigationService, 
             commandManager,
             oblaRoContext)
    {
    }
}
