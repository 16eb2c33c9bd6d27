/*
 * Presents one kind of case record (documents, audiovisuals, transcripts, notebooks and so on) as
 * a tree, with TRootData choosing the record kind. The constructor wraps the caller's root and
 * node factories into context-taking lambdas for the base class, then derives a display name and
 * picks tree settings from TRootData. Nodes read and write a thread-safe map of expanded states
 * keyed by record key, so a node can recover its expansion after it is rebuilt. Callers subscribe
 * handlers to messenger notifications of root inserts and deletes, and TRootData decides whether
 * notebook or media messages are used.
 */
using OblaRo.Data;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.MediaTrees;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Threading;
using OblaRo.Collections;
using OblaRo.Commands;

namespace OblaRo.ViewModels
{
    public abstract class MediaTreeContextBase<TRoot, TRootData, TNode> : TreeContextBase<TRoot, TRootData, TNode>, IMediaTreeContextBase<TRootData>
        where TRoot : class, ITreeRecordRootViewModel, TNode
        where TRootData : class, ICaseRecord
        where TNode : class, ITreeRecordViewModel
    {
        private readonly Func<ICaseContext, IEditRecordViewModel?> _editModelFactory;
        private readonly Func<IMediaSummaryViewModel> _summaryModelFactory;

        /// <summary>
        /// Passes null settings, so the chained constructor falls back to GetSettings and throws
        /// for a TRootData it does not recognise.
        /// </summary>
        protected MediaTreeContextBase(Func<IRecordSource, IMediaTreeContext, TRoot> rootFactory, Func<IMediaTreeContext, TNode> nodeFactory, IRecordSources recordSources, Func<IViewModel?, IMediaTreeContextualMenuViewModel> contextualMenuModelFactory, Func<ICaseContext, IEditRecordViewModel?> editModelFactory, Func<IMediaSummaryViewModel> summaryModelFactory, IWorkList workList, Func<IDragDropListener> dropListenerFactory, Func<IUndoService> undoServiceFactory, IViewBoundCollectionFactory collectionFactory, IClipboardService clipboard, INavigationService navigationService, ICommandManager commandManager, IOblaRoContext oblaRoContext)
            : this(null, rootFactory, nodeFactory, recordSources, contextualMenuModelFactory, editModelFactory, summaryModelFactory, workList, dropListenerFactory, undoServiceFactory, collectionFactory, clipboard, navigationService, commandManager, oblaRoContext)
        {
        }

        /// <summary>
        /// Each wrapped lambda casts the context to IMediaTreeContext with a hard cast, so a
        /// context that does not implement it throws InvalidCastException.
        /// GetSource&lt;TRootData&gt;() runs on every root creation, not once here.
        /// </summary>
        protected MediaTreeContextBase(MediaTreeSettings? settings, Func<IRecordSource, IMediaTreeContext, TRoot> rootFactory, Func<IMediaTreeContext, TNode> nodeFactory, IRecordSources recordSources, Func<IViewModel?, IMediaTreeContextualMenuViewModel> contextualMenuModelFactory, Func<ICaseContext, IEditRecordViewModel?> editModelFactory, Func<IMediaSummaryViewModel> summaryModelFactory, IWorkList workList, Func<IDragDropListener> dropListenerFactory, Func<IUndoService> undoServiceFactory, IViewBoundCollectionFactory collectionFactory, IClipboardService clipboard, INavigationService navigationService, ICommandManager commandManager, IOblaRoContext oblaRoContext)
            : base(ctx => rootFactory(recordSources.GetSource<TRootData>(), (IMediaTreeContext)ctx), ctx => nodeFactory((IMediaTreeContext)ctx), contextualMenuModelFactory, workList, dropListenerFactory, undoServiceFactory, collectionFactory, clipboard, navigationService, commandManager, oblaRoContext)
        {
            // GenerateDisplayName reads only typeof(TRootData), so calling it before the fields
            // are assigned is harmless.
            DisplayName = GenerateDisplayName();
            SelectionMode = TreeSelectionMode.Siblings;

            _editModelFactory = editModelFactory;
            _summaryModelFactory = summaryModelFactory;
            // Explicit settings take precedence; only a null argument reaches the type lookup in
            // GetSettings.
            Settings = settings ?? GetSettings();
        }

        public MediaTreeSettings Settings { get; }

        public string DisplayName { get; }

        /// <summary>
        /// Records with no entry count as collapsed. The concurrent map lets the state be written
        /// and read from different threads without extra locking.
        /// </summary>
        private readonly ConcurrentDictionary<RecordKey, bool> _expandedStates = new ConcurrentDictionary<RecordKey, bool>();

        public void RegisterRootInsertionHandler(Func<IReadOnlyArray<IRecord>, CancellationToken, Task> handler)
        {
            // This is an exact type comparison, so a type derived from Notebook takes the media
            // branch instead.
            if (typeof(TRootData) == typeof(Notebook))
            {
                AppMessenger.Register<RootNotebooksInsertedMessage>(this, (o, m, t) => handler(m.Records, t));
            }
            else
            {
                // The subscription is scoped to a channel built from TRootData's media type, so
                // the handler is tied to insertions for that one media kind.
                AppMessenger.Register<RootMediaInsertedMessage, MediaTypeChannel>(this, new MediaTypeChannel(MediaRecord.GetMediaType(typeof(TRootData))), (o, m, t) => handler(m.Records, t));
            }
        }

        public void RegisterRootDeletionHandler(Func<IReadOnlyArray<int>, CancellationToken, Task> handler)
        {
            if (typeof(TRootData) == typeof(Notebook))
            {
                AppMessenger.Register<RootNotebooksDeletedMessage>(this, (o, m, t) => handler(m.PrimaryKeys, t));
            }
            else
            {
                AppMessenger.Register<RootMediaDeletedMessage>(this, (o, m, t) => handler(m.PrimaryKeys, t));
            }
        }

        #region ITreeContext<ITreeRecordRootViewModel, TRootData, ITreeRecordViewModel> Members

        /// <summary>
        /// The explicit interface members forward to the base CreateRoot and CreateNode, exposing
        /// them through the interface's less specific element types.
        /// </summary>
        ITreeRecordRootViewModel ITreeContext<ITreeRecordRootViewModel, TRootData, ITreeRecordViewModel>.CreateRoot() => CreateRoot();

        ITreeRecordViewModel ITreeContext<ITreeRecordViewModel>.CreateNode() => CreateNode();

        #endregion


        public IEditRecordViewModel? CreateEditRecordModel(ICaseContext caseContext)
            => _editModelFactory(caseContext);

        public IMediaSummaryViewModel CreateSummaryModel()
            => _summaryModelFactory();

        public void ClearExpandedStates() => _expandedStates.Clear();

        /// <summary>
        /// A null node, a node without Item, an empty key or a key never saved all return false.
        /// </summary>
        public bool IsExpanded(ITreeRecordViewModel? node)
        {
            var key = node?.Item?.RecordKey ?? RecordKey.Empty;

            if (!key.IsEmpty)
            {
                if (_expandedStates.TryGetValue(key, out var state)) return state;
            }

            return false;
        }

        public void SaveExpandedState(ITreeRecordViewModel node)
        {
            // Node must be non-null because node.Item is dereferenced directly. A missing Item
            // becomes an empty key, which SetExpandedState ignores.
            var key = node.Item?.RecordKey ?? RecordKey.Empty;
            SetExpandedState(key, node.IsExpanded);
        }

        /// <summary>
        /// Applies one state to every record in the array, for example to expand or collapse a
        /// whole batch after an insert.
        /// </summary>
        public void SetExpandedState(IReadOnlyArray<IRecord> records, bool isExpanded)
        {
            foreach (var record in records)
            {
                SetExpandedState(record.RecordKey, isExpanded);
            }
        }

        /// <summary>
        /// Empty keys are dropped, so keyless records never enter the map. AddOrUpdate overwrites,
        /// so the last write wins.
        /// </summary>
        private void SetExpandedState(RecordKey key, bool isExpanded)
        {
            if (!key.IsEmpty)
            {
                _expandedStates.AddOrUpdate(key, isExpanded, (k, v) => isExpanded);
            }
        }

        private MediaTreeSettings GetSettings()
        {
            var type = typeof(TRootData);
            // The test runs in the opposite direction to GenerateDisplayName: it matches when
            // Document is TRootData or derives from it, so it also matches a TRootData that is a
            // base of Document. The first matching branch wins.
            if (type.IsAssignableFrom(typeof(Document)))
            {
                return OblaRoContext.AppSettings.MediaBar.DocumentsTreeSettings;
            }
            else if (type.IsAssignableFrom(typeof(Audiovisual)))
            {
                return OblaRoContext.AppSettings.MediaBar.AudiovisualsTreeSettings;
            }
            else if (type.IsAssignableFrom(typeof(Deposition)))
            {
                return OblaRoContext.AppSettings.MediaBar.TranscriptsTreeSettings;
            }
            else if (type.IsAssignableFrom(typeof(DesignationScript)))
            {
                return OblaRoContext.AppSettings.MediaBar.DesignationsTreeSettings;
            }
            else if (type.IsAssignableFrom(typeof(MediaScript)))
            {
                return OblaRoContext.AppSettings.MediaBar.MediaScriptsTreeSettings;
            }
            else if (type.IsAssignableFrom(typeof(TimelineScript)))
            {
                return OblaRoContext.AppSettings.MediaBar.TimelinesTreeSettings;
            }
            else if (type.IsAssignableFrom(typeof(Notebook)))
            {
                return OblaRoContext.AppSettings.MediaBar.NotebooksTreeSettings;
            }
            else
            {
                // Any other TRootData has no configured settings and fails construction unless
                // settings were passed in.
                throw new ArgumentOutOfRangeException();
            }
        }

        private string GenerateDisplayName()
        {
            var type = typeof(TRootData);
            // This test matches when TRootData is Document or a subclass of it. Unmatched types
            // get the generic "Media" name instead of throwing.
            if (typeof(Document).IsAssignableFrom(type))
            {
                return "Documents";
            }
            else if (typeof(Audiovisual).IsAssignableFrom(type))
            {
                return "Audiovisuals";
            }
            else if (typeof(Deposition).IsAssignableFrom(type))
            {
                return "Transcripts";
            }
            else if (typeof(DesignationScript).IsAssignableFrom(type))
            {
                return "Designations";
            }
            else if (typeof(MediaScript).IsAssignableFrom(type))
            {
                return "Media Scripts";
            }
            else if (typeof(TimelineScript).IsAssignableFrom(type))
            {
                return "Timelines";
            }
            else if (typeof(Notebook).IsAssignableFrom(type))
            {
                return "Notebooks";
            }
            else
            {
                return "Media";
            }
        }
    }
}
