/*
 * Coordinates presenting media to displays. It keeps one canvas list for the viewer and one for
 * presentation, each drawn by its own render loop, and moves canvases between them as the mode
 * steps through NotPresenting, OffAir and OnAir. Messenger messages (selection, focus, case open
 * and close, root notebook changes) and display connect or disconnect events drive it: displays
 * are rebuilt by matching new hardware to earlier view models and saved recent displays.
 * Publishing can pass through an admission check dialog. Presented media goes into a history list
 * and can be appended to a single target notebook, which concurrent callers create only once
 * through a shared promise; appends run one at a time through a chain of completion sources
 * guarded by SyncLock.
 */
using CommunityToolkit.Mvvm.Input;
using Humanizer;
using MvvmCross;
using MvvmCross.ViewModels;
using OblaRo.Commands;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Graphics;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Diagnostics;
using OblaRo.ViewModels.MediaTrees;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Extensions;
using ICanvasList = OblaRo.Drawing.ICanvasList;
using Canvas = OblaRo.Drawing.Canvas;
using OblaRo.Drawing.Effects;
using OblaRo.Drawing.Animation;
using ICanvas = OblaRo.Graphics.ICanvas;
using IMediaContext = OblaRo.Media.IMediaContext;
using DesignationScene = OblaRo.Models.DesignationScene;

namespace OblaRo.ViewModels.Presentation
{
    /// <summary>
    /// The attribute registers this class under IPresentationContext with the SingleInstance scope,
    /// so one instance holds the presentation state.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPresentationContext))]
    public class PresentationContext : CanvasViewModelContext, IPresentationContext
    {
        /// <summary>
        /// Source of connected hardware displays; its Displays.ItemsChanged event triggers
        /// RefreshPresentationDisplays.
        /// </summary>
        private readonly ISystemInfo _system;
        /// <summary>
        /// Live and floating display view models together. RefreshPresentationDisplays replaces the
        /// whole list with SetItems, and the Displays property exposes it read-only.
        /// </summary>
        private readonly ObservableList<IPresentationDisplayViewModelBase> _displays = new();
        /// <summary>
        /// Resolved on the first read of Viewer, not while this constructor runs.
        /// </summary>
        private readonly Lazy<IViewerViewModel> _viewer;
        private readonly Lazy<IDesignationDashboardViewModel> _dashboard;
        /// <summary>
        /// Called once per admission check that finds unadmitted records, so each check shows a new
        /// dialog.
        /// </summary>
        private readonly Func<IPublishLockDialogViewModel> _publishLockFactory;

        /// <summary>
        /// Tail of the queue of AddToTargetNotebook runs. Each run waits for the task stored here,
        /// then stores its own, so appends run one at a time in call order.
        /// </summary>
        private TaskCompletionSource? _addToTargetNotebookOperation;
        /// <summary>
        /// Non-null once creation of a target notebook has started. Later callers await its task
        /// instead of creating a second notebook. It is set back to null when creation fails or is
        /// cancelled, on ClearAll, when the target is deleted, and when the target loses its target
        /// flag.
        /// </summary>
        private TaskCompletionSource<Notebook>? _addTargetNotebookPromise;
        /// <summary>
        /// Handle from SuppressSystemSleep, held while any presenting mode is active and disposed
        /// on return to NotPresenting.
        /// </summary>
        private IDisposable? _sleepSuppression;

        /// <summary>
        /// Starts as null! until a case-open message or ClearAll assigns it. An empty array makes
        /// LoadNotebooks reload.
        /// </summary>
        private IReadOnlyArray<NotebookMenuItemViewModel> _notebooks = null!;
        /// <summary>
        /// Width and height of the display preview, in percent of the average landscape display
        /// height; RefreshPresentationDisplays computes both.
        /// </summary>
        private float _totalDisplayPreviewWidth;
        private float _totalDisplayPreviewHeight;
        private bool _isStatusVisible;
        private bool _isToolbarVisible;
        private Notebook? _targetNotebook;
        private PresentationMode _mode;
        private string? _publishCaption;
        /// <summary>
        /// With _lastSelectedTime, lets OnMediaRecordSelected ignore a second selection of the same
        /// record within one second.
        /// </summary>
        private IMediaRecord? _lastSelected;
        private DateTime _lastSelectedTime;

        /// <summary>
        /// Raised after each display refresh with the view models that were added and those that
        /// were orphaned.
        /// </summary>
        public event EventHandler<CollectionChangeEventArgs<IPresentationDisplayViewModelBase>>? DisplaysChanged;


        /// <summary>
        /// Builds both canvas lists, canvases and renderers, subscribes to display, settings and
        /// messenger events, and starts both render loops last, after their Rendering handlers are
        /// attached.
        /// </summary>
        public PresentationContext(
            Lazy<IViewerViewModel> viewer,
            Lazy<IDesignationDashboardViewModel> dashboard,
            Func<IFloatingPresentationDisplayViewModel> floatingDisplayFactory,
            Func<IDisplay, IPresentationDisplayViewModel> liveDisplayFactory,
            ISystemInfo system,
            IWorkList workList,
            Func<IPublishLockDialogViewModel> publishLockFactory,
            Func<ITuningViewModel> tuningModelFactory,
            Func<ITimelineViewModel> timelineModelFactory,
            Func<ICanvasList, ICanvasRenderer> canvasRendererFactory,
            Func<IViewModel, IPresentationContextualMenuViewModel> contextualMenuModelFactory,
            Func<IDragDropListener> dropListenerFactory,
            Func<IUndoService> undoServiceFactory,
            IViewBoundCollectionFactory collectionFactory,
            Func<IDispatcher, IInteractiveRenderer> rendererFactory,
            IClipboardService clipboard,
            INavigationService navigationService,
            IMediaContext mediaContext,
            IPresentationDispatcher dispatcher,
            ICommandManager commandManager,
            IOblaRoContext oblaRoContext) : base(
                oblaRoContext.AppSettings.Presentation,
                workList, 
                tuningModelFactory,
                timelineModelFactory,
                canvasRendererFactory, 
                contextualMenuModelFactory, 
                dropListenerFactory, 
                undoServiceFactory,
                collectionFactory,
                rendererFactory,
                clipboard,
                navigationService,
                mediaContext,
                dispatcher,
                commandManager,
                oblaRoContext)
        {
            _system = system;
            _viewer = viewer;
            _dashboard = dashboard;
            _publishLockFactory = publishLockFactory;

            // Created here because ClearAll, OnUndoLimitChanged and the mode handlers all use this
            // undo stack.
            UndoService = CreateUndoService();

            // Create the containers.
            ViewerContent = new CanvasList(this, OblaRoContext);
            // Two separate lists: going OnAir points the viewer at PresentationContent, and going
            // OffAir or NotPresenting points it back at ViewerContent.
            PresentationContent = new CanvasList(this, OblaRoContext);


            ViewerCanvas = new OblaRo.Graphics.Canvas(this);
            PresentationCanvas = new OblaRo.Graphics.Canvas(this);
            ViewerRenderer = (IInteractiveRenderer)CreateRenderer();
            PresentationRenderer = (IInteractiveRenderer)CreateRenderer();
            // Adds one reference to the renderer of each list.
            ViewerContent.Renderer.AddReference();
            PresentationContent.Renderer.AddReference();

            // Configure the display factory.
            PresentationDisplayFactory = liveDisplayFactory;
            FloatingDisplayFactory = floatingDisplayFactory;

            // Both lists share one handler; it casts the sender back to ICanvasList to tell which
            // list changed.
            ViewerContent.DescendantMediaRecordsChanged += HandleMediaRecordsChanged;
            PresentationContent.DescendantMediaRecordsChanged += HandleMediaRecordsChanged;
            // Connecting or removing a monitor rebuilds the display list.
            _system.Displays.ItemsChanged += HandleDisplaysChanged;

            OblaRoContext.AppSettings.Presentation.PropertyChanged += HandlePresentationSettingsPropertyChanged;

            // Messaging
            OblaRoContext.AppMessenger.Register<RecordSelectionChangedMessage>(this, HandleRecordsSelectionChanged);
            OblaRoContext.AppMessenger.Register<CaseCloseRequestedMessage>(this, HandleCaseCloseRequested);
            OblaRoContext.AppMessenger.Register<CaseClosedMessage>(this, HandleCaseClosed);
            OblaRoContext.AppMessenger.Register<CaseOpenedMessage>(this, HandleCaseOpened);
            OblaRoContext.AppMessenger.Register<FocusChangedMessage>(this, HandleFocusChanged);
            OblaRoContext.AppMessenger.Register<RootNotebooksInsertedMessage>(this, HandleRootNotebooksChanged);
            OblaRoContext.AppMessenger.Register<RootNotebooksDeletedMessage>(this, HandleRootNotebooksChanged);

            // Start rendering.
            ViewerRenderer.Rendering +=
                (s, e) => ViewerRenderer.Render(ViewerCanvas);
            // On every Rendering event, each loop draws into its own canvas.
            PresentationRenderer.Rendering +=
                (s, e) => PresentationRenderer.Render(PresentationCanvas);
            ViewerRenderer.StartRenderLoop();
            PresentationRenderer.StartRenderLoop();
        }

        /// <summary>
        /// Expands each record into its MediaRecordSets with one read repository, closes that
        /// repository, then runs the admission check. Throws CaseNotAvailableException when the
        /// case cannot be held.
        /// </summary>
        public async Task<bool> CanPublish(IReadOnlyList<IMediaRecord> records)
        {
            if (!Case.TryHold(out var caseContext))
            {
                throw new CaseNotAvailableException();
            }
            using (caseContext)
            {
                var media = new List<MediaRecordSet>();
                using (var repo = await caseContext.Repository.OpenRead())
                {
                    foreach (var record in records)
                    {
                        media.AddRange(await MediaRecordSet.Create(record, repo));
                    }
                }
                return await CanPublish(media);
            }
        }

        /// <summary>
        /// Holds the case for the whole check so the repository stays available, and releases it
        /// when the check ends.
        /// </summary>
        public async Task<bool> CanPublish(IReadOnlyList<MediaRecordSet> media)
        {
            if (!Case.TryHold(out var caseContext))
            {
                throw new CaseNotAvailableException();
            }
            using (caseContext)
            {
                return await CanPublish(media, caseContext);
            }
        }
        /// <summary>
        /// Returns true right away unless PublishRestrictions has Flag_Admitted. Otherwise it
        /// gathers every admittable record the publish would reach and shows the lock dialog if any
        /// are not admitted. Cancel returns false; every other result returns true after its chosen
        /// side effects.
        /// </summary>
        protected async Task<bool> CanPublish(IReadOnlyList<MediaRecordSet> media, ICaseContext caseContext)
        {
            PublishRestrictions restrictions = AppSettings.Presentation.PublishRestrictions;
            if (!restrictions.HasFlag(PublishRestrictions.Flag_Admitted))
            {
                return true;
            }
            List<IAdmittableRecord> admittables = new();
            // Picks one record per set: the scene record, else the media record, else the media
            // source record. Sets where all three are null are dropped.
            IEnumerable<IMediaRecord> toPublish = media
                .Select(m => m.SceneRecord ?? m.MediaRecord ?? (IMediaRecord?)m.MediaSourceRecord)
                .WhereNotNull();
            using (var repo = await caseContext.Repository.OpenRead())
            {
                foreach (var record in toPublish)
                {
                    // A scene inside a script also brings in the scenes that follow it. For
                    // example, with scenes [A, B, C], publishing B checks B and C and the links
                    // under their designations.
                    if (record is ISceneRecord scene &&
                        scene.Parent is IScriptRecord script)
                    {
                        await script.LoadChildren(repo);
                        var scenes = script.Children.ToReadOnly<ISceneRecord>();
                        int sceneIndex = scenes.IndexOfEquivalent(scene);
                        // Throws if the scene cannot be found among its script's children, because
                        // IndexOfEquivalent then returns an index outside 0..Count-1.
                        Guard.IsBetween(0, scenes.Count - 1, sceneIndex, nameof(sceneIndex));
                        scenes = scenes.Skip(sceneIndex).ToReadOnly();
                        foreach (var nextScene in scenes)
                        {
                            var sceneAdmittable = nextScene.FindAdmittable();
                            if (sceneAdmittable is not null)
                            {
                                admittables.Add(sceneAdmittable);
                            }
                            if (nextScene.Attachment is Designation designation)
                            {
                                // Children are loaded only for designations that report having
                                // some, which avoids a repository read for empty ones.
                                if (designation.HasChildren)
                                {
                                    await designation.LoadChildren(repo);
                                    foreach (Link link in designation.Children)
                                    {
                                        var admittable = link.FindAdmittable();
                                        if (admittable is not null)
                                        {
                                            admittables.Add(admittable);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The record itself is always checked too. For a scene this adds it a second
                    // time, and the dedupe below removes the copy.
                    var startingAdmittable = record.FindAdmittable();
                    if (startingAdmittable is not null)
                    {
                        admittables.Add(startingAdmittable);
                    }                      
                }
            }
            // Deduplicate based on exact references and database equivalences.
            admittables.DedupeByEquivalence();
            var unadmitted = admittables
                .Where(r => !r.IsAdmitted)
                .ToReadOnly();
            if (unadmitted.Count > 0)
            {
                var dlg = _publishLockFactory();
                dlg.RecordsToPublish = unadmitted;
                PublishLockDialogResult result = await dlg.ShowDialog();
                if (result.IsCancelled)
                {
                    return false;
                }
                else if (result.AdmitPublished || result.AdmitL1)
                {
                    if (result.AdmitL1)
                    {
                        unadmitted = unadmitted.SelectToReadOnly(u => (IAdmittableRecord)u.FindL1Media()!);
                    }
                    await CommandManager.Commands.MarkMediaAsAdmitted.Execute(new RecordCommandParameter()
                    {
                        Records = unadmitted
                    });
                }
                // Turning off the lock only changes the stored setting. This publish still returns
                // true.
                if (result.TurnOffPublishLock)
                {
                    AppSettings.Presentation.IsPublishRestrictedToAdmittedOnly = false;
                }
            }
            return true;
        }

        /// <summary>
        /// Skips the load when the list is non-empty, its first entry has an Item, and no entry
        /// with a non-zero ChildCount still has empty Children. An empty list, or one whose first
        /// entry has no Item, forces a fresh load.
        /// </summary>
        public async Task LoadNotebooks()
        {
            var notebooks = Notebooks;
            if (notebooks is { Count: > 0 } && notebooks[0].Item is not null)
            {
                bool loadedChildren = true;
                foreach (var item in notebooks)
                {
                    if (item.Item!.ChildCount > 0 && item.Children.Count == 0)
                    {
                        loadedChildren = false;
                        break;
                    }
                }
                if (loadedChildren)
                {
                    return;
                }
            }
            // Unlike the publish and notebook methods, this returns quietly when no case is open.
            if (!Case.TryHold(out var held))
            {
                return;
            }
            IReadOnlyArray<NotebookMenuItemViewModel> items 
                = await NotebookMenuItemViewModel.Load(null, held.Repository, this);
            // Top-level items are published at once; their children are filled in later in the
            // background.
            Notebooks = notebooks = items;
            // The held case context passes to the background task and is disposed only in its
            // finally block, so the case stays held until child loading ends or fails.
            _ = Task.Run(async () =>
            {
                try
                {
                    await NotebookMenuItemViewModel.LoadChildren(notebooks, false, held.Repository, this);
                }
                finally
                {
                    held.Dispose();
                }
            }).HandleFaulted();
        }

        /// <summary>
        /// Presented records in order. HistoryIndex -1 means the history is following live content,
        /// and only then does OnMediaRecordsChanged append to it.
        /// </summary>
        protected ObservableList<IMediaRecord> History { get; } = new();
        private int _historyIndex = -1;

        /// <summary>
        /// Switches mode first, then moves focus to each selected display in turn. With no selected
        /// display, only the mode changes.
        /// </summary>
        public async Task StartPresenting(bool onAirRequested = false)
        {
            await SetPresentationMode(onAirRequested ? PresentationMode.OnAir : PresentationMode.OffAir);
            var targets = SelectedPresentationDisplays;
            foreach (var display in targets)
            {
                await NavigationService.SetFocus(display, true);
            }
        }

        public Task StopPresenting() => SetPresentationMode(PresentationMode.NotPresenting);

        /// <summary>
        /// Saves the current live displays, each with its selected state, followed by at most five
        /// older entries that match none of them. For example, 2 current displays and 7 stored
        /// entries, one of which matches, leave 6 others; 5 are kept, so 7 entries are saved.
        /// </summary>
        public void SaveRecentDisplays()
        {
            var currents = Displays
                .OfType<IPresentationDisplayViewModel>()
                .Select(static d =>
                {
                    // Displays with no hardware target are left out of the saved list.
                    var pd = d.TargetDisplay;
                    if (pd is null) return null;
                    return new PresentationDisplayInfo(pd, d.IsSelected);
                })
                .WhereNotNull()
                .ToReadOnly();
            var settings = Settings;
            // DisplayMatchThreshold, or the default when settings are missing, is used as a
            // percent tolerance for deciding that a stored entry is the same display.
            Tolerance tolerance = Tolerance.Percent(settings?.DisplayMatchThreshold ?? Constants.DisplayMatchThresholdDefault);
            var others = settings?.RecentDisplays
                .Where(d =>
                {
                    return !currents.Any(c => c.IsEquivalent(d, tolerance));
                })
                .Take(5)
                .ToReadOnly();
            var all = currents.Concat(others ?? ReadOnlyArray<PresentationDisplayInfo>.Empty);
            if (settings is not null)
            {
                settings.RecentDisplays = all.ToReadOnly();
            }
        }

        public void ClearDrawingSelection()
        {
            // Clears the drawing selection of the viewer and every display, so nothing stays
            // selected anywhere.
            Viewer!.SelectedContent.Clear();
            foreach (var display in Displays)
            {
                display.SelectedContent.Clear();
            }

        }

        public void ClearHistory()
        {
            HistoryIndex = -1;
            History.Clear();
        }

        /// <summary>
        /// Resets everything tied to the open case: target notebook and its pending promise,
        /// caption, notebook menu, history and both undo stacks. Then it blanks both canvas lists
        /// in parallel, without a transition.
        /// </summary>
        public Task ClearAll()
        {
            TargetNotebook = null;
            _addTargetNotebookPromise = null;
            PublishCaption = null;
            Notebooks = ReadOnlyArray<NotebookMenuItemViewModel>.Empty;
            ClearHistory();
            UndoService.Clear();
            Viewer!.UndoService.Clear();
            return Task.WhenAll(
                Clear(PresentationContent, false),
                Clear(ViewerContent, false)
            );
        }

        /// <summary>
        /// Appends one child notebook entry per record under the target notebook, creating the
        /// target first if needed. Calls are queued so they commit in order. Failures inside the
        /// queued work are not thrown; they complete the queue entry and return an empty array.
        /// </summary>
        public async Task<IReadOnlyArray<Notebook>> AddToTargetNotebook(IReadOnlyArray<IMediaRecord> records)
        {
            if (!Case.TryHold(out var caseContext))
            {
                throw new CaseNotAvailableException();
            }
            using (caseContext)
            {
                // Runs before the empty check, so a call with no records still makes sure the
                // target notebook exists.
                var target = await GetOrAddTargetNotebook(caseContext);
                if (records.Count == 0)
                {
                    return ReadOnlyArray<Notebook>.Empty;
                }
                var prev = Task.CompletedTask;
                TaskCompletionSource thisAdd;
                // Reading the previous entry and storing the new one under the same lock means two
                // callers can never both wait on the same predecessor.
                using (TimedLocker.Lock(SyncLock, true))
                {
                    var readTask = _addToTargetNotebookOperation?.Task;
                    if (readTask is not null)
                    {
                        prev = readTask;
                    }
                    _addToTargetNotebookOperation = thisAdd = new();
                }
                try
                {
                    // A predecessor that failed or was cancelled must not stop later appends, so
                    // its fault is swallowed here.
                    await prev;
                }
                catch { }
                return await Task.Run(async () =>
                {
                    try
                    {
                        // Looks back at the same number of most recent notebook entries as there
                        // are incoming records. For example, 3 records are compared with the last
                        // 3 entries.
                        int take = Math.Max(1, records.Count);
                        var notebookRecords = target.Children.ReadOnly
                            .Reverse()
                            .Select(n => n.Attachment)
                            .WhereNotNull()
                            .Take(take);
                        // Drops annotations already present among those recent entries. Each
                        // annotation's shared L3 id list is compared in order with the recent
                        // lists. For every match, the first id is collected, and annotations whose
                        // AutoId is in that set are removed.
                        if (records.OfType<IAnnotationRecord>().Any())
                        {
                            var recentTreatmentIds = notebookRecords
                                .OfType<IAnnotationRecord>()
                                .Select(t => t.GetSharedL3Ids(true))
                                .ToReadOnly();
                            var dedupedTreatments = records
                                .OfType<IAnnotationRecord>()
                                .Select(t => t.GetSharedL3Ids(true))
                                .Where(i => recentTreatmentIds.Any(r => r.SequenceEqual(i, true)))
                                .SelectToArray(i => i[0]);
                            records = records
                                .Where(r => r is not IAnnotationRecord || !dedupedTreatments.Contains(r.AutoId))
                                .ToReadOnly();
                        }
                        // Nothing left after the dedupe: the queue entry still completes, so the
                        // next append can run.
                        if (records.Count == 0)
                        {
                            thisAdd.TrySetResult();
                            return ReadOnlyArray<Notebook>.Empty;
                        }
                        // Only the first record is checked. If it is a scene of a phantom script,
                        // the script gets an id and is saved, along with its designations, scenes
                        // and limits, before notebook entries point at it.
                        if (records[0] is DesignationScene scene &&
                            scene.Parent is DesignationScript script && script.IsPhantom)
                        {
                            using var repo = await caseContext.Repository.OpenReadWrite();
                            // The existing script Id, or "IM1" when it is blank, is passed as the
                            // starting value to GetFirstAvailableId.
                            var dt = string.IsNullOrWhiteSpace(script.Id) ? 
                                "IM1" : 
                                script.Id;
                            script.Id = await BarcodeHelper.GetFirstAvailableId(dt, repo);
                            await repo.Save(script);
                            var scenes = script.Children.ReadOnly;
                            var designations = scenes.Select(s => s.Attachment).OfType<Designation>().ToReadOnly();
                            // Designations are saved before SourceId is read from them, so each
                            // scene gets the DatabaseId its designation has after the save.
                            await repo.Save(designations);
                            foreach (var s in scenes)
                            {
                                if (s.Attachment is Designation att)
                                {
                                    s.SourceId = att.DatabaseId.ToString();
                                }
                            }
                            var recordsToSave = designations.Select(d => d.Limit).WhereNotNull().Concat(scenes.Cast<IRecord>()).ToList();
                            await repo.Save(recordsToSave);
                            await repo.CommitChanges();
                        }
                        var targetChildren = new List<Notebook>();
                        foreach (var m in records)
                        {
                            var newNotebook = caseContext.Repository.CreateRecord<Notebook>();
                            newNotebook.Attachment = m;
                            // Both ParentId and Parent are set, so the new entry is linked by key
                            // for the insert and by reference in memory.
                            newNotebook.ParentId = target.AutoId;
                            newNotebook.Parent = target;
                            targetChildren.Add(newNotebook);
                        }
                        var newNotebookArray = targetChildren.AsReadOnlyArray();
                        // The in-memory children change and the database insert and commit happen
                        // inside one notification scope on the target.
                        using (target.BeginNotifySynchronizationScope(false))
                        {
                            target.Children.AddRange(newNotebookArray);                            
                            using var repo = await caseContext.Repository.OpenReadWrite();
                            await repo.Insert(newNotebookArray);
                            await repo.Save(target);
                            await repo.CommitChanges();
                        }
                        // One record names the item in the message; more use Humanizer quantities,
                        // so 3 records read "3 items".
                        if (records.Count == 1)
                        {
                            AppMessenger.Notify($"Added '{records[0].GetLabel()}' to target notebook '{target.Name}'");
                        }
                        else
                        {
                            AppMessenger.Notify($"Added {"item".ToQuantity(records.Count)} to target notebook '{target.Name}'");
                        }
                        thisAdd.TrySetResult();
                        return newNotebookArray;
                    }
                    catch (OperationCanceledException)
                    {
                        thisAdd.TrySetCanceled();
                        return ReadOnlyArray<Notebook>.Empty;
                    }
                    catch (Exception ex)
                    {
                        thisAdd.TrySetException(ex);
                        return ReadOnlyArray<Notebook>.Empty;
                    }
                });
            }
        }

        /// <summary>
        /// Creates a floating display and selects it. When not presenting, it first deselects every
        /// other display, so the floater becomes the only target. Then it refreshes the display
        /// list and starts presenting if needed.
        /// </summary>
        public void AddFloatingDisplay()
        {
            using (BeginNotifySuspensionScopeLocked(false))
            {
                var floater = FloatingDisplayFactory();
                if (!IsPresenting)
                {
                    foreach (var display in Displays)
                    {
                        display.IsSelected = false;
                    }
                }
                floater.IsSelected = true;
            }
            // RefreshPresentationDisplays collects floating displays from ViewModels when it
            // rebuilds the list.
            _ = RefreshPresentationDisplays();
            if (!IsPresenting)
            {
                _ = StartPresenting().HandleFaulted();
            }
        }

        /// <summary>
        /// Picks the aspect in this order: the aspect set in presentation settings; when not
        /// presenting, the viewer's available resolution; the largest aspect among selected
        /// displays; the base class choice. An empty aspect at each step moves on to the next.
        /// </summary>
        protected override Aspect GetPreferredAspect(IReadOnlyArray<ICanvasViewModel> items)
        {
            var resAspect = OblaRoContext.AppSettings.Presentation.Aspect;
            if (!resAspect.IsEmpty)
            {
                return resAspect;
            }
            if (!IsPresenting)
            {
                resAspect = Viewer.AvailableResolution.Aspect;
                if (!resAspect.IsEmpty)
                {
                    return resAspect;
                }
            }
            resAspect = SelectedPresentationDisplays
                .Select(i => i.TargetDisplay?.Aspect ?? Aspect.Empty)
                .DefaultIfEmpty(Aspect.Empty)
                .Max();
            if (!resAspect.IsEmpty)
            {
                return resAspect;
            }
            return base.GetPreferredAspect(items);
        }

        /// <summary>
        /// Tries selected presentation displays first, then viewers, then all items, and takes the
        /// first group for which the base class finds a resolution. An empty item list returns
        /// false with a default size.
        /// </summary>
        protected override bool TryGetPreferredResolution(IReadOnlyArray<ICanvasViewModel> items, out SizeI resolution)
        {
            if (items.Count == 0)
            {
                resolution = default;
                return false;
            }
            var presDisplays = items
                .OfType<IPresentationDisplayViewModelBase>()
                .Where(static i => i.IsSelected)
                .ToReadOnly();
            var viewers = items.ToReadOnlyWhereOfType<IViewerViewModel>();
            if (base.TryGetPreferredResolution(presDisplays, out resolution))
            {
                return true;
            }
            if (base.TryGetPreferredResolution(viewers, out resolution))
            {
                return true;
            }
            return base.TryGetPreferredResolution(items, out resolution);
        }

        /// <summary>
        /// Hooks active record, playback and selection events for a new view model and refreshes
        /// displays while keeping the current selection.
        /// </summary>
        protected override void OnViewModelRegistered(ICanvasViewModel viewModel)
        {
            base.OnViewModelRegistered(viewModel);
            var content = viewModel.Content;
            // The viewer's handlers attach to ViewerContent rather than its current Content,
            // because the viewer's Content is swapped to PresentationContent while OnAir.
            if (viewModel is IViewerViewModel)
            {
                content = ViewerContent;
            }
            
            // Applies the undo limit again so a newly registered viewer gets the same limit as
            // this context.
            OnUndoLimitChanged();
            content.ActiveRecordChanged += HandleActiveRecordChanged;
            content.Timeline.PlaybackStateChanged += HandleTimelineStateChanged;
            
            viewModel.SelectedContent.ItemsChanging += HandleSelectedContentChanging;
            // While presenting, the display set is saved each time a view model is added or
            // removed.
            if (IsPresenting)
            {
                SaveRecentDisplays();
            }
            _ = RefreshPresentationDisplays(true);
        }

        protected override void OnViewModelUnregistered(ICanvasViewModel viewModel)
        {
            viewModel.Content.ActiveRecordChanged -= HandleActiveRecordChanged;
            viewModel.Content.Timeline.PlaybackStateChanged -= HandleTimelineStateChanged;
            viewModel.SelectedContent.ItemsChanging -= HandleSelectedContentChanging;
            base.OnViewModelUnregistered(viewModel);
            if (IsPresenting)
            {
                SaveRecentDisplays();
            }
            _ = RefreshPresentationDisplays(true);
        }

        /// <summary>
        /// Rebuilds the display list. Existing live view models are matched to connected displays
        /// through filters that run from the exact reference to looser tests. Unmatched hardware
        /// gets new view models, unmatched view models are orphaned, and floaters are added at the
        /// end. Then saved selections and names may be applied, and the preview size is computed.
        /// EnsureDisplaySelection runs in the finally block, even if the rebuild throws.
        /// </summary>
        private Task RefreshPresentationDisplays(bool preserveSelectionIfPossible = false)
        {
            return TaskHelper.RunChecked(() =>
            {
                try
                {
                    var addedDisplays = new List<IPresentationDisplayViewModelBase>();
                    var removedDisplays = new List<IPresentationDisplayViewModelBase>();
                    var connectedDisplays = _system.Displays.ReadOnly.ToList();
                    var targets = Displays.ToArrayWhereOfType<IPresentationDisplayViewModel>().ToList();
                    var tmpDisplays = new List<IPresentationDisplayViewModelBase>();
                    var recents = Settings?.RecentDisplays.ToList() ?? new List<PresentationDisplayInfo>();
                    float matchThreshold = Settings?.DisplayMatchThreshold ?? Constants.DisplayMatchThresholdDefault;
                    // Two displays match when their pixel bounds overlap by at least
                    // DisplayMatchThreshold percent.
                    bool _boundsTest(OblaRo.Devices.IDisplay x, OblaRo.Devices.IDisplay y)
                    {
                        return x.PixelBounds.GetPercentOverlap(y.PixelBounds) >= matchThreshold;
                    }
                    Func<OblaRo.Devices.IDisplay, OblaRo.Devices.IDisplay, bool> boundsTest = _boundsTest;
                    Func<OblaRo.Devices.IDisplay, OblaRo.Devices.IDisplay, bool> nameTest = static (x, y) => StringComparer.OrdinalIgnoreCase.Equals(x.Name, y.Name);
                    Func<OblaRo.Devices.IDisplay, OblaRo.Devices.IDisplay, bool> sizeTest = static (x, y) => x.PixelBounds.Size == y.PixelBounds.Size;
                    Func<OblaRo.Devices.IDisplay, OblaRo.Devices.IDisplay, bool> xTest = static (x, y) => x.PixelBounds.Left == y.PixelBounds.Left || x.PixelBounds.Right == y.PixelBounds.Right;
                    Func<OblaRo.Devices.IDisplay, OblaRo.Devices.IDisplay, bool> yTest = static (x, y) => x.PixelBounds.Top == y.PixelBounds.Top || x.PixelBounds.Bottom == y.PixelBounds.Bottom;
                    // Filters in the order they are tried: same object, bounds overlap, overlap
                    // plus same name plus a shared top or bottom edge and a shared left or right
                    // edge, name and size, name alone, size alone. Once every existing view model
                    // is matched, the loop stops.
                    Func<OblaRo.Devices.IDisplay, OblaRo.Devices.IDisplay, bool>[] filters = [
                        ReferenceEquals,
                        (x, y) => boundsTest(x, y),
                        (x, y) => boundsTest(x, y) && nameTest(x, y) && yTest(x, y) && xTest(x, y),
                        (x, y) => nameTest(x, y) && sizeTest(x, y),
                        (x, y) => nameTest(x, y),
                        (x, y) => sizeTest(x, y),
                    ];
                    foreach (var func in filters)
                    {
                        if (targets.Count == 0)
                        {
                            break;
                        }
                        for (int i = 0; i < connectedDisplays.Count; i++)
                        {
                            var display = connectedDisplays[i];
                            // Tests the view model's previous hardware display against the newly
                            // connected one. View models with no previous target never match.
                            var match = targets.FirstOrDefault(c => { var t = c.TargetDisplay; return t != null && func(t, display); });
                            if (match != null)
                            {
                                // The matched view model is rebound to the new hardware object,
                                // and both leave their pools so neither can match twice. The i--
                                // makes up for the removal so the next display is not skipped.
                                match.TargetDisplay = display;
                                targets.Remove(match);
                                tmpDisplays.Add(match);
                                connectedDisplays.Remove(display);
                                i--;
                            }
                        }
                    }
                    foreach (var display in connectedDisplays)
                    {
                        // Connected displays no filter matched get new view models, subscribed so
                        // that selecting or deselecting them reaches
                        // HandleDisplaySelectedChanging.
                        var prd = PresentationDisplayFactory(display);
                        prd.SelectedChanged += HandleDisplaySelectedChanging;
                        tmpDisplays.Add(prd);
                        addedDisplays.Add(prd);
                    }
                    int deactivated = 0;
                    // View models whose hardware is gone are unsubscribed and deselected. The log
                    // counts only those that were selected before.
                    foreach (var orphan in targets)
                    {
                        orphan.SelectedChanged -= HandleDisplaySelectedChanging;
                        if (orphan.IsSelected)
                        {
                            deactivated++;
                        }
                        orphan.IsSelected = false;
                        removedDisplays.Add(orphan);
                    }
                    if (deactivated > 0)
                    {
                        Log.Info($"Deactivated {deactivated} presentation display(s) because they can no longer be found.", LogAspect.Presentation_Modes);
                    }
                    foreach (var floater in ViewModels.OfType<IFloatingPresentationDisplayViewModel>())
                    {
                        tmpDisplays.Add(floater);
                    }
                    var readOnlyDisplays = tmpDisplays.ToReadOnly();
                    _displays.SetItems(readOnlyDisplays);
                    if (readOnlyDisplays.Count > 0)
                    {
                        // Saved selections are applied only when the caller does not ask to keep
                        // the current one. Each saved entry is used at most once, the first one
                        // with enough bounds overlap. Displays without a saved match, or without a
                        // target, end up deselected.
                        if (!preserveSelectionIfPossible && recents.Count > 0)
                        {
                            foreach (var pdisplay in readOnlyDisplays)
                            {
                                var target = pdisplay.TargetDisplay;
                                if (target is not null)
                                {
                                    var match = recents.FirstOrDefault(b =>
                                    {
                                        return b.PixelBounds.GetPercentOverlap(target.PixelBounds) >= matchThreshold;
                                    });
                                    if (match is not null)
                                    {
                                        recents.Remove(match);
                                    }
                                    // A saved name is copied onto the display unless it is
                                    // "Display 1 (Primary)" or "Display " followed by exactly one
                                    // character, so only other names replace the display's own.
                                    if (match is not null && match.Name != "Display 1 (Primary)" && !(match.Name?.Length == "Display 2".Length && match.Name.StartsWith("Display ")))
                                    {
                                        target.Name = match.Name;
                                    }
                                    pdisplay.IsSelected = match?.IsSelected == true;
                                }
                                else
                                {
                                    pdisplay.IsSelected = false;
                                }
                            }
                        }
                        var displaySizes = ReadOnlyArray.ToReadOnly(readOnlyDisplays.Select(static i => i.TargetDisplay).WhereNotNull());
                        // Uses the average height of landscape displays as the unit. If none are
                        // landscape, the average is zero and all displays are used instead.
                        float averageHeight = (float)displaySizes
                            .Where(static d => d.Aspect.IsLandscape)
                            .Select(static d => d.PixelBounds.Height)
                            .DefaultIfEmpty()
                            .Average();
                        if (averageHeight == 0)
                        {
                            averageHeight = (float)displaySizes
                                .Select(static d => d.PixelBounds.Height)
                                .Average();
                        }
                        var totalSize = readOnlyDisplays.GetPixelBounds();
                        // Height is the total bounds height as a percent of that unit, and width
                        // is the height times the total aspect ratio. For example, two
                        // 1080-pixel-tall landscape screens side by side give a height of 100, and
                        // two stacked give 200.
                        float scale = totalSize.Height / averageHeight * 100f;
                        float w = scale * totalSize.Aspect.Ratio;
                        TotalDisplayPreviewWidth = w;
                        TotalDisplayPreviewHeight = scale;
                    }

                    var args = new CollectionChangeEventArgs<IPresentationDisplayViewModelBase>(
                        CollectionChanges.Create(addedDisplays.ToReadOnly(), removedDisplays.ToReadOnly()));
                    // Listeners get the added and orphaned view models after the new list is
                    // already in place.
                    Notifier.RaiseEvent(DisplaysChanged, args);
                    OnPropertyChanged(nameof(DefaultPresentationDisplay));
                    OnPropertyChanged(nameof(Displays));
                }
                finally
                {
                    EnsureDisplaySelection().HandleFaulted();
                }
            });
        }

        /// <summary>
        /// If the stored default display is no longer in the list, a new default is chosen under
        /// SyncLock: the first display whose target is not primary, otherwise the first display.
        /// Then, if no display is selected, the default is selected.
        /// </summary>
        private Task EnsureDisplaySelection()
        {
            return TaskHelper.RunChecked(() =>
            {
                var defaultDisplay = DefaultPresentationDisplay;
                var readOnlyDisplays = _displays.ReadOnly;
                if (!readOnlyDisplays.Contains(defaultDisplay))
                {
                    using (TimedLocker.Lock(SyncLock, false))
                    {
                        readOnlyDisplays = _displays.ReadOnly;
                        // Floating displays have no target, so they count as neither primary nor
                        // non-primary; the second choice is the only way they can become the
                        // default.
                        defaultDisplay = readOnlyDisplays.FirstOrDefault(c => c.TargetDisplay?.IsPrimary == false)
                            ?? readOnlyDisplays.FirstOrDefault();
                        DefaultPresentationDisplay = defaultDisplay;
                    }
                }
                readOnlyDisplays = _displays.ReadOnly;
                if (defaultDisplay is not null)
                {
                    if (!readOnlyDisplays.Any(d => d.IsSelected))
                    {
                        defaultDisplay.IsSelected = true;
                    }
                }
            });
        }
        protected IPresentationDisplayViewModelBase? DefaultPresentationDisplay { get; set; }
        /// <summary>
        /// Computed on each read from the current Displays list, so it reflects the latest
        /// selection.
        /// </summary>
        protected IReadOnlyArray<IPresentationDisplayViewModelBase> SelectedPresentationDisplays => Displays.Where(d => d.IsSelected).ToReadOnly();

        protected Func<IDisplay, IPresentationDisplayViewModel> PresentationDisplayFactory { get; }
        protected Func<IFloatingPresentationDisplayViewModel> FloatingDisplayFactory { get; }

        /// <summary>
        /// Holds sleep suppression from entering a presenting mode until leaving it. A move between
        /// OffAir and OnAir keeps the existing handle.
        /// </summary>
        protected virtual Task OnPresentationModeChanged(PresentationMode newMode, PresentationMode oldMode)
        {
            return TaskHelper.InvokeAndReturnAsTask(() =>
            {
                bool enteringPresentationMode = oldMode is PresentationMode.NotPresenting && newMode is not PresentationMode.NotPresenting;
                bool exitingPresentationMode = oldMode is not PresentationMode.NotPresenting && newMode is PresentationMode.NotPresenting;
                if (enteringPresentationMode)
                {
                    // The new suppression is taken before the old handle is disposed, so there is
                    // no gap between them.
                    var newSleepSuppression = OblaRoContext.SuppressSystemSleep();
                    _sleepSuppression?.Dispose();
                    _sleepSuppression = newSleepSuppression;
                }
                else if (exitingPresentationMode)
                {
                    _sleepSuppression?.Dispose();
                    _sleepSuppression = null;
                }
            });
        }

        /// <summary>
        /// Does nothing when the mode is unchanged. doNotAddUndoActions is true when undo entries
        /// call back in, so replaying them adds no new entries. The finally block sends the change
        /// to listeners, view models and bindings even if the mode handler throws.
        /// </summary>
        private async Task SetPresentationMode(PresentationMode mode, bool doNotAddUndoActions = false)
        {
            if (!Notifier.SetProperty(ref _mode, mode, out var previous))
            {
                return;
            }
            bool wasOnAir = previous == PresentationMode.OnAir;
            bool wasOffAir = previous == PresentationMode.OffAir;
            // Only when leaving NotPresenting: toolbar and status bar visibility come from
            // settings, and the target notebook may be created. A failure there is logged and does
            // not stop the mode change.
            if (previous == PresentationMode.NotPresenting)
            {
                IsToolbarVisible = Settings.PresentationToolbarSettings.IsVisible;
                IsStatusVisible = Settings.StatusBarSettings.IsVisible;
                if (Settings.AutoAddPresentedMediaToTargetNotebook)
                {
                    if (Case.TryHold(out var caseContext))
                    {
                        using (caseContext)
                        {
                            await GetOrAddTargetNotebook(caseContext).HandleFaulted(LogAspect.Presentation_Modes);
                        }
                    }
                }
            }
            try
            {
                // Reads the mode again under the lock, so if another call changed it during the
                // awaits above, the later mode is the one acted on and reported.
                using (TimedLocker.Lock(SyncLock, false))
                {
                    mode = Mode;
                }

                switch (mode)
                {
                    case PresentationMode.NotPresenting:
                        await OnPresentationModeChangingToNotPresenting(wasOnAir);
                        break;
                    case PresentationMode.OffAir:
                        await OnPresentationModeChangingToOffAir(wasOnAir, doNotAddUndoActions);
                        break;
                    case PresentationMode.OnAir:
                        await OnPresentationModeChangingToOnAir(wasOffAir, doNotAddUndoActions);
                        break;
                    // An unknown mode skips the handlers, but the finally block still runs.
                    default:
                        return;
                }
            }
            finally
            {
                await OnPresentationModeChanged(mode, previous);
                Log.Info($"Presentation mode changed from {previous} to {mode}.", LogAspect.Presentation_Modes);
                var message = new PresentationModeChangedMessage(mode, previous);
                await AppMessenger.SendAsync(message);

                ((IPresentationViewModel?)Viewer)!.SetPresentationMode(mode);
                foreach (var display in Displays)
                {
                    ((IPresentationViewModel)display).SetPresentationMode(mode);
                }
                // Runs again after every mode change, so presenting always has a selected display
                // when one exists.
                EnsureDisplaySelection().HandleFaulted();
                OnPropertyChanged(nameof(IsPresenting));
                OnPropertyChanged(nameof(IsPresentingOnAir));
                OnPropertyChanged(nameof(IsPresentingOffAir));
                OnPropertyChanged(nameof(Mode));
            }
        }

        /// <summary>
        /// Moves the viewer's active canvas onto the presentation list if publishing is allowed.
        /// The viewer is then pointed at the presentation list and its old list cleared, and one
        /// undo entry that can return to the earlier state is recorded.
        /// </summary>
        private async Task OnPresentationModeChangingToOnAir(bool wasOffAir, bool doNotAddUndoActions)
        {
            var publishableCanvas = Viewer!.ActiveCanvas as Canvas;
            if (publishableCanvas is null)
            {
                // The viewer canvas may be gone before we're told to go on air.
                // Show the viewer view, then wait a second for the canvas to be
                // recreated before going on air.
                await CommandManager.Commands.ShowViewerView.Execute();
                await Task.Delay(1000);
                publishableCanvas = Viewer.ActiveCanvas as Canvas;
            }

            Canvas? previousCanvas = null;
            DrawingState? previousCanvasState = null;

            // Coming from OffAir, the presentation canvas being replaced and its drawing state are
            // captured so the undo entry can restore them.
            if (!doNotAddUndoActions)
            {
                if (wasOffAir)
                {
                    previousCanvas = PresentationContent.ActiveCanvas?.Canvas;
                    if (previousCanvas is not null)
                    {
                        previousCanvasState = DrawingState.Create(previousCanvas);
                    }
                }
            }

            if (publishableCanvas is not null)
            {
                bool canPublish = await PresentationContextExtensions.CanPublish(this, (ICanvasDrawing)publishableCanvas);
                if (canPublish)
                {
                    await PresentationContent.ShowCanvas(publishableCanvas);
                }

                // Show the presentation content in the viewer (in case the user goes back to formulation)
                // without triggering the canvas to clear - we're swapping the whole container.
                ICanvasList viewerOldContent = Viewer.Content;
                Viewer.Content = PresentationContent;
                viewerOldContent.Clear();

                // With no earlier canvas, a new blank Canvas and its state stand in as the
                // replaced content.
                if (!doNotAddUndoActions)
                {
                    previousCanvas ??= new Canvas(this);
                    previousCanvasState ??= DrawingState.Create(previousCanvas);
                    var change = new CanvasOnAirChange(this, publishableCanvas, previousCanvas, previousCanvasState, null);
                    this.AddUndoAction(change, new UserAction(UserActionType.PresentationSwitchToOnAir));
                }

                // A script canvas starts its scene timeline only if it was actually published.
                if (canPublish)
                {
                    if (publishableCanvas is ScriptCanvas sc)
                    {
                        await sc.SceneTimeline.Play();
                    }
                }
            }
        }

        /// <summary>
        /// Only coming from OnAir with an active canvas: a clone of the presented canvas goes into
        /// the viewer list with script auto-starts off, so it does not replay there. The viewer is
        /// pointed back at ViewerContent and its undo stack cleared. Coming from NotPresenting,
        /// nothing moves.
        /// </summary>
        private async Task OnPresentationModeChangingToOffAir(bool wasOnAir, bool doNotAddUndoActions)
        {
            var contentToCopy = PresentationContent.ActiveCanvas;
            if (wasOnAir && contentToCopy != null)
            {
                var clones = await contentToCopy.CloneWithReference();
                try
                {
                    var oldCanvasToRestore = clones.First();
                    if (oldCanvasToRestore is ScriptCanvas sc)
                    {
                        sc.AutoStartWaitTimers = false;
                        sc.AutoStartDesignations = false;
                        sc.AutoStartAudiovisuals = false;
                    }

                    await ViewerContent.ShowCanvas(oldCanvasToRestore);
                    Viewer.Content = ViewerContent;
                    Viewer.UndoService.Clear();
                    if (!doNotAddUndoActions)
                    {
                        // One delegate of the entry goes back OnAir and the other OffAir. Both
                        // pass doNotAddUndoActions so replaying records nothing new.
                        UndoService.AddAction(
                            () => SetPresentationMode(PresentationMode.OnAir, true),
                            () => SetPresentationMode(PresentationMode.OffAir, true),
                            UserActionType.PresentationSwitchToOffAir);
                    }
                }
                finally
                {
                    // The clone list is cleared on every path; the shown canvas was taken from it
                    // before.
                    clones.Clear();
                }
            }
        }

        /// <summary>
        /// Pauses playback. If coming from OnAir, the presented canvas is copied into the viewer
        /// the same way as for OffAir. Then the viewer returns to its own list, the presentation
        /// list is blanked, both undo stacks are cleared, history is cleared, the dashboard is
        /// hidden and the display set is saved.
        /// </summary>
        private async Task OnPresentationModeChangingToNotPresenting(bool wasOnAir)
        {
            await PresentationContent.Timeline.Pause();
            if (wasOnAir)
            {
                var contentToRestore = PresentationContent.ActiveCanvas;
                if (contentToRestore is not null)
                {
                    var clones = await contentToRestore.CloneWithReference();
                    try
                    {
                        var oldCanvas = clones.First();
                        if (oldCanvas is ScriptCanvas sc)
                        {
                            sc.AutoStartWaitTimers = false;
                            sc.AutoStartDesignations = false;
                            sc.AutoStartAudiovisuals = false;
                        }
                        await ViewerContent.ShowCanvas(oldCanvas);
                    }
                    finally
                    {
                        clones.Clear();
                    }
                }
            }

            Viewer!.Content = ViewerContent;
            await Clear(PresentationContent, false);
            UndoService.Clear();
            // The viewer undo stack is cleared only when leaving OnAir; from OffAir the viewer has
            // kept its own list and undo history.
            if (wasOnAir)
            {
                Viewer.UndoService.Clear();
            }
            // Sometimes the garbage collector falls behind - give it a chance to catch up.
            _ = Task.Run(async () =>
            {
                await Task.Delay(500);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }).HandleFaulted();
            ClearHistory();
            _ = SetDashboardVisible(false).HandleFaulted();
            SaveRecentDisplays();
        }

        /// <summary>
        /// Pauses the timeline before blanking so playback does not continue behind the blank
        /// canvas.
        /// </summary>
        private static async Task Clear(ICanvasList containers, bool useTransition)
        {
            await containers.Timeline.Pause();
            await containers.ShowBlankCanvas(useTransition);
        }

        /// <summary>
        /// When AutoPrefetchMedia is on, waits MediaPrefetchDelay, then asks the media provider to
        /// prefetch the next and previous siblings of each record whose source is a document type.
        /// Cancellation ends the prefetch quietly; other errors are logged as warnings.
        /// </summary>
        private async Task PrefetchAdjacentSiblings(IReadOnlyArray<IMediaRecord> records)
        {
            if (OblaRoContext.AppSettings.Presentation.AutoPrefetchMedia)
            {
                await Task.Delay(Settings?.MediaPrefetchDelay ?? Constants.MediaPrefetchDelayDefault);
                try
                {
                    foreach (var r in records.Where(i => i.MediaSourceRecord?.MediaType.IsDocumentType() == true))
                    {
                        await MediaContext.MediaProvider.PrefetchMediaDrawings(
                            r,
                            PrefetchMode.NextPreviousSiblings,
                            this
                        );
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Log.Warning("Failed to pre-load media.", LogAspect.Media_Lifecycle, ex.ToString());
                }
            }
        }

        private async Task OnMediaRecordSelected(IMediaRecord mediaRecord)
        {
            // Workaround for where the viewer list view's row double tap handler also
            // calls navigation, so it shows up twice in the list below.
            using (TimedLocker.Lock(SyncLock, true))
            {
                // The same record (compared by reference) selected again less than one second
                // later is ignored. For example, selections at 0.0 s and 0.4 s show once; a third
                // at 1.5 s shows again.
                if (_lastSelected == mediaRecord)
                {
                    if (DateTime.Now - _lastSelectedTime < TimeSpan.FromSeconds(1.0))
                    {
                        return;
                    }
                }
                _lastSelected = mediaRecord;
                _lastSelectedTime = DateTime.Now;
            }
            var viewer = NavigationService.Presentation.Viewer;
            var isPresenting = IsPresenting;
            bool showInViewer = viewer.IsShown;
            bool isDesignation = mediaRecord.IsOfAnyType<DesignationScript, DesignationScene, Link>();

            // Selecting a designation script, scene or link while presenting drops OnAir to OffAir
            // and always shows it in the viewer, even if the viewer is hidden.
            if (isPresenting && isDesignation)
            {
                if (IsPresentingOnAir)
                {
                    await SetPresentationMode(PresentationMode.OffAir);
                }
                showInViewer = true;
            }

            // With AutoUpdateDocuments on and not OnAir, the page count of the selected record's
            // L1 document is checked first.
            if (OblaRoContext.AppSettings.MediaRegistration.AutoUpdateDocuments &&
                !IsPresentingOnAir && 
                Record.GetAttachmentOrSelf(mediaRecord, true) is IMediaRecord selectedMediaRecord &&
                selectedMediaRecord.FindL1Media() is Document selectedDocument)
            {
                await MediaContext.PdfToolkit.CheckPageCount(selectedDocument);
            }

            if (showInViewer)
            {
                var existingActive = viewer.Content.ActiveRecordSet.MediaRecord;
                var pending = viewer.Content.PendingMediaRecord;
                // Skips records equivalent to the one already active or the one still loading, so
                // repeated selections do not stack undo entries.
                if (!mediaRecord.IsEquivalent(existingActive) && 
                    !mediaRecord.IsEquivalent(pending))
                {
                    _ = TaskHelper.RunChecked(async () =>
                    {
                        // With the new graphics feature, the media sets are also shown on the
                        // viewer's canvas, before the list-based ShowMedia that produces the undo
                        // change.
                        if (Globals.HasFeature_NewGraphics)
                        {
                            if (!Case.TryHold(out var caseContext))
                            {
                                return;
                            }
                            using (caseContext)
                            {
                                var mediaSets = await caseContext.Repository.Read(r => MediaRecordSet.Create(mediaRecord, r));
                                viewer.Canvas!.ShowMedia(mediaSets);
                            }
                        }
                        var change = await viewer.Content.ShowMedia(mediaRecord);
                        viewer.AddUndoAction(change, new UserAction(UserActionType.MediaShown, mediaRecord.Barcode));
                    }).HandleFaulted();
                }
            }
        }

        /// <summary>
        /// Runs for either canvas list when its media records change. For the presentation list it
        /// handles script activity, the dashboard, history and the target notebook. For any list
        /// whose active canvas is not a script, it prefetches neighbouring media.
        /// </summary>
        private async Task OnMediaRecordsChanged(ICanvasList content)
        {
            var mediaRecordSets = content.DescendantMediaRecords;
            // A script counts as active when any media set was reached through a DesignationScene.
            bool scriptIsActive = mediaRecordSets.Any(m => m.ReferringRecord is DesignationScene);
            if (content == PresentationContent)
            {
                // Script content is never left OnAir: the mode drops to OffAir, and the dashboard
                // can open after a 500 ms delay.
                if (scriptIsActive)
                {
                    if (IsPresentingOnAir)
                    {
                        await SetPresentationMode(PresentationMode.OffAir);
                    }
                    if (OblaRoContext.AppSettings.Designations.AutoOpenDashboardWhenPresenting)
                    {
                        await Task.Delay(500);
                        await SetDashboardVisible(true);
                    }
                }
                else if (PresentationContent.ActiveCanvas is not ScriptCanvas)
                {
                    _ = SetDashboardVisible(false).HandleFaulted();
                }

                // Add to history.
                var refs = new List<IMediaRecord>();
                foreach (var set in mediaRecordSets)
                {
                    // A link contributes its attachment, and a link without one contributes
                    // nothing. Other sets contribute their referring record.
                    if (set.ReferringRecord is Link l)
                    {
                        if (l.Attachment is not null)
                        {
                            refs.Add(l.Attachment);
                        }
                    }
                    else if (set.ReferringRecord is not null)
                    {
                        refs.Add(set.ReferringRecord);
                    }
                }
                if (refs.Count > 0)
                {
                    var refsArray = refs.AsReadOnlyArray();
                    if (HistoryIndex < 0)
                    {
                        // Appends only if the last N history entries differ from these N records.
                        // For example, history [A, B, C] with records [B, C] is unchanged, while
                        // [C, D] gives [A, B, C, C, D].
                        if (!History.ReadOnly.Reverse().Take(refsArray.Count).Reverse().ToReadOnly().IsSequenceEquivalent(refsArray, false))
                        {
                            History.AddRange(refsArray);
                        }
                    }

                    if (Settings?.AutoAddPresentedMediaToTargetNotebook == true)
                    {
                        await AddToTargetNotebook(refsArray);
                    }
                }
            }

            if (content.ActiveCanvas is not ScriptCanvas)
            {
                var records = mediaRecordSets
                    .SelectToReadOnlyWhereNotNull(r => r.ReferringRecord);
                await PrefetchAdjacentSiblings(records);
            }
        }

        /// <summary>
        /// Returns the notebook flagged as target, reading it again if the cached one has a
        /// different AutoId, and loads its children. If none exists, only the first concurrent
        /// caller creates one; the others await the same promise.
        /// </summary>
        private async Task<Notebook> GetOrAddTargetNotebook(ICaseContext caseContext)
        {
            Notebook target;

            using (var roRepo = await caseContext.Repository.OpenRead())
            {
                var range = new RecordRange(new HasFlagFilter(NotebookFlags.IsTargetNotebook));
                // FirstOrDefault gives 0 when no notebook has the flag, so a cached target with
                // any other AutoId is read again.
                int targetNotebookId = (await roRepo.SelectPrimaryKeys<Notebook>(range))
                    .FirstOrDefault();
                target = TargetNotebook!;
                if (target is null || target.AutoId != targetNotebookId)
                {
                    target = (await roRepo.Select<Notebook>(range)).FirstOrDefault()!;
                }
                if (target is not null)
                {
                    TargetNotebook = target;
                    await target.LoadChildren(roRepo);
                    return target;
                }
            }

            bool isFirst = false;
            TaskCompletionSource<Notebook>? promise;
            using (TimedLocker.Lock(SyncLock, false))
            {
                promise = _addTargetNotebookPromise;
                if (promise is null)
                {
                    isFirst = true;
                    promise = new TaskCompletionSource<Notebook>();
                    _addTargetNotebookPromise = promise;
                }
            }

            // A caller that finds a promise already set waits for that creation and gets its
            // result or fault.
            if (!isFirst && promise is not null)
            {
                return await promise.Task;
            }

            try
            {
                using (var repo = await caseContext.Repository.OpenReadWrite())
                {
                    target = repo.CreateRecord<Notebook>();
                    target.Name = "Target Notebook";
                    await repo.InsertRootNotebook(target);
                    await repo.CommitChanges();
                }
                TargetNotebook = target;
                // Waiters are released before the SetTargetNotebook command runs, so they may go
                // on before that command finishes.
                promise.TrySetResult(target);
                await CommandManager.Commands.Presentation.SetTargetNotebook.Execute(new RecordCommandParameter()
                {
                    Records = target.AsReadOnlyArrayOf()
                });
            }
            catch (OperationCanceledException)
            {
                if (promise.TrySetCanceled())
                {
                    using (TimedLocker.Lock(SyncLock, false))
                    {
                        // Clears the promise only if it is still the one this call created, so a
                        // newer attempt is left alone.
                        if (_addTargetNotebookPromise == promise) _addTargetNotebookPromise = null;
                    }
                    throw;
                }
            }
            catch (Exception ex)
            {
                if (promise.TrySetException(ex))
                {
                    using (TimedLocker.Lock(SyncLock, false))
                    {
                        if (_addTargetNotebookPromise == promise) _addTargetNotebookPromise = null;
                    }
                    throw;
                }
            }
            // If creation failed or was cancelled, the promise carries the fault for waiters, it is
            // cleared so a later call can retry, and this caller receives the fault.
            return target;
        }

        private async Task SetDashboardVisible(bool visible)
        {
            if (visible)
            {
                await CommandManager.Commands.ShowDashboardView.Execute();
            }
            else
            {
                await Dashboard.TryClose();
            }
        }

        private void RefreshPublishCaption()
        {
            // The caption comes from whatever content navigation would publish now; it is
            // refreshed on focus, selection and active record changes.
            PublishCaption = NavigationService.FindContentToPublish().Caption;
        }

        /// <summary>
        /// Applies one limit, from settings or the default, to both this context's undo stack and
        /// the viewer's.
        /// </summary>
        private void OnUndoLimitChanged()
        {
            int limit = Settings?.UndoLimit ?? Constants.UndoLimitDefault;
            UndoService.MaxItems = limit;
            Viewer.ViewerUndoService.MaxItems = limit;
        }

        private Task HandleFocusChanged(object sender, FocusChangedMessage message, CancellationToken token)
        {
            return TaskHelper.InvokeAndReturnAsTask(RefreshPublishCaption);
        }

        private Task HandleCaseOpened(object sender, CaseOpenedMessage message, CancellationToken token)
        {
            // A case open replaces the menu with a single new NotebookMenuItemViewModel.
            return TaskHelper.InvokeAndReturnAsTask(() => Notebooks = new NotebookMenuItemViewModel().AsReadOnlyArrayOf());                
        }

        /// <summary>
        /// Clears all case state. InvalidOperationException from clearing is swallowed so the close
        /// still finishes.
        /// </summary>
        private async Task HandleCaseClosed(object sender, CaseClosedMessage message, CancellationToken token)
        {
            try
            {
                await ClearAll();
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Only asks while presenting. Any dialog result other than Yes denies the close; Yes stops
        /// presenting and lets the close go on.
        /// </summary>
        private async Task HandleCaseCloseRequested(object sender, CaseCloseRequestedMessage message, CancellationToken token)
        {
            if (!IsPresenting)
            {
                return;
            }
            var dlg = NavigationService.CreateMessageDialog();
            string msg = "Are you sure you want to stop presenting and close the case?";
            dlg.Configure( 
                msg,
                "Close Case",
                "Stop Presenting",
                "Cancel");
            dlg.Icon = MessageBoxIcon.Question;
            var result = await dlg.ShowDialog();
            if (result != DialogResult.Yes)
            {
                message.Deny();
                return;
            }

            await StopPresenting();
        }

        /// <summary>
        /// When drawings are added to one view model's selection, every other view model's
        /// selection is cleared, so only one view model holds a drawing selection. Removals alone
        /// change nothing.
        /// </summary>
        private void HandleSelectedContentChanging(object? sender, CollectionChangeEventArgs<CanvasDrawing> e)
        {
            if (e.Added.Count == 0)
            {
                return;
            }
            foreach (var vm in ViewModels)
            {
                if (vm.SelectedContent != sender)
                {
                    vm.SelectedContent.Clear();
                }
            }
        }

        /// <summary>
        /// Always refreshes the caption, but shows a record only when the message asks for it.
        /// </summary>
        private void HandleRecordsSelectionChanged(object a, RecordSelectionChangedMessage msg)
        {
            RefreshPublishCaption();

            if (!msg.IsShowInViewerRequested)
            {
                return;
            }

            // A native notebook, when not OnAir, shows help for the first selected tree item that
            // has a native filesystem item. The item comes from the focused media tree, or else
            // the focused media bar's active content.
            if (msg.Records.FirstOrDefault() is Notebook { IsNative: true } n && !IsPresentingOnAir)
            {
                var selectedDescendants = ((NavigationService.HotkeyFocusedViewModel as IMediaTreeViewModel)?.TreeItems.SelectedDescendants
                        ?? ((NavigationService.HotkeyFocusedViewModel as IMediaBarViewModel)?.ActiveContent?.TreeItems.SelectedDescendants))
                    ?? ReadOnlyArray<ITreeRecordViewModel>.Empty;
                if (selectedDescendants.FirstOrDefault(static s => s.NativeItem != null) is { NativeItem: IFilesystemItem native })
                {
                    _ = Viewer.ShowNativeHelp(native).HandleFaulted();
                    return;
                }
            }

            // Uses the first record, or its attachment when the record is not itself a media
            // record. Anything that does not resolve to an IMediaRecord is ignored.
            var record = msg.Records.Select(i =>
            {
                if (((i as IMediaRecord) ?? Record.GetAttachmentOrSelf(i, false)) is IMediaRecord media)
                {
                    return media;
                }
                return Record.GetAttachmentOrSelf(i, false);
            }).FirstOrDefault() as IMediaRecord;
            if (record is not null)
            {
                _ = OnMediaRecordSelected(record).HandleFaulted();
            }
        }

        private void HandleMediaRecordsChanged(object? sender, CollectionChangeEventArgs<MediaRecordSet> e)
        {
            _ = OnMediaRecordsChanged((ICanvasList)sender!).HandleFaulted();
        }

        private void HandleDisplaysChanged(object? sender, CollectionChangeEventArgs e)
        {
            _ = RefreshPresentationDisplays();
        }

        /// <summary>
        /// An empty active record only sends the change message. Otherwise the drawing tool is
        /// checked against the content type before the message is sent.
        /// </summary>
        private void HandleActiveRecordChanged(object? sender, ValueChangeEventArgs<MediaRecordSet> e)
        {
            RefreshPublishCaption();
            var records = ((ICanvasList)sender!).ActiveRecordSet;
            if (records.IsEmpty)
            {
                _ = AppMessenger.SendAsync(new PresentationRecordChangedMessage()).HandleFaulted();
                return;
            }
            var vm = ViewModels.FirstOrDefault(v => v.Content == sender);
            if (vm is null)
            {
                return;
            }
            // For a display, the tool is switched only while presenting OffAir, and only for the
            // first selected display.
            if (vm is IPresentationDisplayViewModelBase display)
            {
                if (IsPresentingOnAir || !IsPresenting || display != SelectedPresentationDisplays.FirstOrDefault())
                {
                    return;
                }
            }
            Guard.IsNotNull(vm);
            var tool = OblaRoContext.AppSettings.Presentation.ToolSettings.Tool;
            var previousTool = OblaRoContext.AppSettings.Presentation.ToolSettings.PreviousTool;
            var toolToSet = tool;
            // Page content needs an image tool and audiovisual content a video tool. If the
            // current tool does not fit, the previous tool is used when it fits, otherwise the
            // default. For example, a video tool on page content with an image tool as previous
            // switches back to that image tool.
            if (vm.HasPageContent && !tool.IsImageTool())
            {
                toolToSet = previousTool.IsImageTool() ? previousTool : default;
            }
            else if (vm.HasAudiovisualContent && !tool.IsVideoTool())
            {
                toolToSet = previousTool.IsVideoTool() ? previousTool : default;
            }
            OblaRoContext.AppSettings.Presentation.ToolSettings.Tool = toolToSet;
            _ = AppMessenger.SendAsync(new PresentationRecordChangedMessage()).HandleFaulted();
        }

        /// <summary>
        /// Only acts while presenting. Selecting a display copies the presentation items into it
        /// unless it already shows the same canvas. Deselecting the last selected display stops
        /// presenting.
        /// </summary>
        private void HandleDisplaySelectedChanging(object? sender, EventArgs e)
        {
            if (!IsPresenting)
            {
                return;
            }
            var display = (IPresentationDisplayViewModelBase)sender!;
            if (display.IsSelected)
            {
                using (TimedLocker.Lock(SyncLock, false))
                {
                    // Do NOT clear the undo service here!
                    if (display.ActiveCanvas != PresentationContent.ActiveCanvas)
                    {
                        display.Content.SetItems(PresentationContent.ReadOnly);
                    }
                }
            }
            else if (_displays.All(d => !d.IsSelected))
            {
                StopPresenting();
            }
            EnsureDisplaySelection().HandleFaulted();
        }

        private void HandleTimelineStateChanged(object? sender, EventArgs e)
        {
            _ = AppMessenger.SendAsync(new PresentationPlaybackStateChangedMessage()).HandleFaulted();
        }

        /// <summary>
        /// A background style change refreshes every pane, and an UndoLimit change reapplies the
        /// limit. UpdateSize runs after any presentation setting changes.
        /// </summary>
        private void HandlePresentationSettingsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _ = TaskHelper.RunChecked(() =>
            {
                switch (e.PropertyName)
                {
                    case nameof(PresentationSettings.ActivePaneBackgroundStyle):
                        foreach (var vm in ViewModels)
                        {
                            vm.Content.MediaContainer?.RefreshPaneStyle();
                        }
                        break;
                    case nameof(PresentationSettings.UndoLimit):
                        OnUndoLimitChanged();
                        break;
                }
                UpdateSize();
            }).HandleFaulted();
        }

        /// <summary>
        /// A cached target that lost its target flag is dropped, along with the pending promise.
        /// The setter also calls this, so assigning a notebook without the flag clears it at once;
        /// the nested assignment of null stops because the value is then unchanged.
        /// </summary>
        private void HandleTargetNotebookChanged(object? sender, EventArgs e)
        {
            if (TargetNotebook?.IsTargetNotebook != true)
            {
                TargetNotebook = null;
                using (TimedLocker.Lock(SyncLock, false))
                {
                    _addTargetNotebookPromise = null;
                }
            }
        }

        private void HandleTargetNotebookDeleted(object? sender, EventArgs e)
        {
            TargetNotebook = null;
            using (TimedLocker.Lock(SyncLock, false))
            {
                _addTargetNotebookPromise = null;
            }
        }

        /// <summary>
        /// Both insert and delete messages empty the menu, so the next LoadNotebooks reads it
        /// again.
        /// </summary>
        private Task HandleRootNotebooksChanged(object sender, AsyncMessage message, CancellationToken t)
        {
            Notebooks = ReadOnlyArray<NotebookMenuItemViewModel>.Empty;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Undo entry for going OnAir. Reaching the initial state first drops to OffAir and then
        /// restores the list; reaching the final state restores the list and then goes OnAir. Both
        /// pass doNotAddUndoActions, so replaying adds no entries.
        /// </summary>
        private class CanvasOnAirChange : CanvasListChange
        {
            private readonly PresentationContext _pc;

            public CanvasOnAirChange(PresentationContext pc, Canvas added, Canvas removed, DrawingState removedPriorState, OblaRo.Drawing.Effects.Transition? t)
                : base(added, removed, removedPriorState, t)
            {
                _pc = pc;
            }

            protected override async Task OnApplyInitial(ICanvasList content)
            {
                await _pc.SetPresentationMode(PresentationMode.OffAir, true);
                await base.OnApplyInitial(content);
            }

            protected override async Task OnApplyFinal(ICanvasList content)
            {
                await base.OnApplyFinal(content);
                await _pc.SetPresentationMode(PresentationMode.OnAir, true);
            }
        }

        /// <summary>
        /// The base settings are cast to PresentationSettings; this context is built with
        /// AppSettings.Presentation.
        /// </summary>
        public OblaRo.Settings.PresentationSettings Settings => (OblaRo.Settings.PresentationSettings)base.Settings; 

        public ICanvasList ViewerContent { get; }
        public ICanvasList PresentationContent { get; }

        public ICanvas ViewerCanvas { get; }
        public ICanvas PresentationCanvas { get; }

        public IInteractiveRenderer ViewerRenderer { get; }
        public IInteractiveRenderer PresentationRenderer { get; }

        public IViewerViewModel Viewer => _viewer.Value;
        public IDesignationDashboardViewModel Dashboard => _dashboard.Value;
        public IReadOnlyArray<IPresentationDisplayViewModelBase> Displays => _displays.ReadOnly;
        /// <summary>
        /// OffAir and OnAir both count as presenting; only NotPresenting does not.
        /// </summary>
        public bool IsPresenting => Mode.EqualsAny(PresentationMode.OffAir, PresentationMode.OnAir);
        public bool IsPresentingOnAir => Mode == PresentationMode.OnAir;
        public bool IsPresentingOffAir => Mode == PresentationMode.OffAir;
        public PresentationMode Mode => _mode;
        public override float ResolutionScale => Settings.RenderQuality;

        protected override float MinVerticalResolution => Settings.MinVerticalResolution;
        protected override float MaxVerticalResolution => Settings.MaxVerticalResolution;
        public float TotalDisplayPreviewWidth
        {
            get => _totalDisplayPreviewWidth;
            set => Notifier.SetProperty(ref _totalDisplayPreviewWidth, value);
        }
        public float TotalDisplayPreviewHeight
        {
            get => _totalDisplayPreviewHeight;
            set => Notifier.SetProperty(ref _totalDisplayPreviewHeight, value);
        }
        public bool IsStatusVisible
        {
            get => _isStatusVisible;
            set => Notifier.SetProperty(ref _isStatusVisible, value);
        }
        public bool IsToolbarVisible
        {
            get => _isToolbarVisible;
            set => Notifier.SetProperty(ref _isToolbarVisible, value);
        }

        IReadOnlyObservableList<IMediaRecord> IPresentationContext.History => History;

        public int HistoryIndex
        {
            get => _historyIndex;
            set => Notifier.SetProperty(ref _historyIndex, value);
        }


        public IUndoService UndoService { get; }

        /// <summary>
        /// The setter moves the Changed and Deleted subscriptions from the old notebook to the new
        /// one, then checks the target flag straight away.
        /// </summary>
        protected Notebook? TargetNotebook
        {
            get => _targetNotebook;
            set
            {
                if (!Notifier.SetProperty(ref _targetNotebook, value, out var oldValue))
                {
                    return;
                }
                if (oldValue is not null)
                {
                    oldValue.Changed -= HandleTargetNotebookChanged;
                    oldValue.Deleted -= HandleTargetNotebookDeleted;
                }
                if (value is not null)
                {
                    value.Changed += HandleTargetNotebookChanged;
                    value.Deleted += HandleTargetNotebookDeleted;
                }
                HandleTargetNotebookChanged(value, EventArgs.Empty);
                OnPropertyChanged(nameof(TargetNotebook));
            }
        }

        public IReadOnlyArray<NotebookMenuItemViewModel> Notebooks
        {
            get => _notebooks;
            set
            {
                if (!Notifier.SetProperty(ref _notebooks, value, out var oldValue))
                {
                    return;
                }
                OnPropertyChanged(nameof(HasNotebooks));
                OnPropertyChanged(nameof(Notebooks));
            }
        }

        /// <summary>
        /// False when Notebooks is null or empty.
        /// </summary>
        public bool HasNotebooks => Notebooks?.Count > 0;

        public string? PublishCaption
        {
            get => _publishCaption;
            set => Notifier.SetProperty(ref _publishCaption, value);
        }
    }
}
