/*
 * Backs the viewer screen of a presentation, where media can be previewed, tuned and navigated
 * apart from the on-air output. Content changes arrive through OnContentChanged and
 * OnActiveRecordChanged. These reset the clip tuning state and rebuild the media labels, and the
 * labels are then filled asynchronously by SetActiveMediaLabels from the case repository. Records
 * behind the labels are subscribed through MediaLabelRecords so that their changes refresh the
 * labels. Undo switches between the viewer's own undo service and the presentation's, depending on
 * which content is bound. Undo subscriptions are added in OnViewAppeared and removed in
 * OnViewDisappeared.
 */
using OblaRo.Threading;

namespace OblaRo.ViewModels.Presentation
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Timers;
    using System.Threading.Tasks;

    using CommunityToolkit.Mvvm.Messaging;
    using MvvmCross.ViewModels;

    using OblaRo.ViewModels;
    using OblaRo.Collections;
    using OblaRo.Commands;
    using OblaRo.Data;
    using OblaRo.Devices;
    using OblaRo.Drawing;
    using OblaRo.Drawing.Animation;
    using OblaRo.Extensions;
    using OblaRo.IO;
    using OblaRo.Messaging;
    using OblaRo.Models;
    using OblaRo.Properties;
    using OblaRo.Services;
    using OblaRo.Settings;
    using OblaRo.Spatial;
    using TimelineSeekOrigin = OblaRo.Graphics.Animation.TimelineSeekOrigin;

    /// <summary>
    /// Registered as a single shared instance, so its state (native item, go-to text, labels,
    /// tuning) persists across every appearance of the viewer view.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IViewerViewModel))]
    public class ViewerViewModel : PresentationViewModelBase, IViewerViewModel
    {
        #region Fields

        /// <summary>
        /// Backs ShowNavigation; true only after SetActiveMediaLabels finds an L1 parent with at
        /// least one child.
        /// </summary>
        private bool _showNavigation;
        /// <summary>
        /// Either ViewerUndoService or the presentation context's undo service, as chosen by
        /// BindContent.
        /// </summary>
        private IUndoService _activeUndoService;
        /// <summary>
        /// Backs MediaLabelRecords; the records currently subscribed for ChangedAsync
        /// notifications.
        /// </summary>
        private IReadOnlyArray<IMediaRecord> _records;
        /// <summary>
        /// Backs GoToText, the barcode query typed for GoToSelectedRecord.
        /// </summary>
        private string _gotoText;
        private string _mediaFirstLabel;
        private string _mediaLastLabel;
        /// <summary>
        /// Backs NativeItem; when set, the viewer shows help for a filesystem item instead of
        /// media.
        /// </summary>
        private IFilesystemItem _nativeItem;

        #endregion Fields


        #region Constructors

        /// <summary>
        /// The base class receives the viewer's own content, canvas and renderer from the
        /// presentation context, not the on-air ones.
        /// </summary>
        public ViewerViewModel(IPresentationContext presentationContext)
            : base(presentationContext.ViewerContent, presentationContext.ViewerCanvas, presentationContext.ViewerRenderer, presentationContext)
        {
            // The viewer starts with its private undo history; BindContent later swaps to the
            // presentation history when presentation content is bound.
            this.ViewerUndoService = this.ViewModelContext.CreateUndoService();
            this.ActiveUndoService = this.ViewerUndoService;

            this.IsSettingsVisible = true;

            this.TuningModel = this.ViewModelContext.CreateTuningModel();
        }

        #endregion Constructors

        #region Methods

        #region Public Methods

        /// <summary> 
        /// Clears the content of the viewer.
        /// </summary>
        public async Task ClearContent()
        {
            // Take focus from canvas if taken
            await this.NavigationService.SetFocus(this, true);
            await this.Commands.Presentation.ClearViewer.Execute();
        }

        ///<summary>
        ///Open a native file in its default application according to the os
        ///</summary>
        public async Task OpenNativeItem()
        {
            // Does nothing when no native item is set or it has no path.
            var nativeItemPath = this.NativeItem?.Path;
            if (nativeItemPath != null)
            {
                var filename = Path.GetFileName(nativeItemPath);
                // A path that exists but is not a file also falls to the not-found message. If the
                // file exists but the default app fails to open it, no message is shown.
                if (this.ViewModelContext.FileManager.IsFile(nativeItemPath))
                {
                    var didOpen = this.ViewModelContext.FileManager.OpenInDefaultApp(nativeItemPath);
                    if (didOpen)
                    {
                        this.ViewModelContext.AppMessenger.Notify($"Opening '{filename}'...");
                        // When presenting off air, the presentation output is blanked so it does
                        // not keep showing stale content while the file opens elsewhere.
                        if (this.NavigationService.Presentation.IsPresentingOffAir)
                        {
                            await this.NavigationService.Presentation.PresentationContent.Blank();
                        }
                    }
                }
                else
                {
                    this.ViewModelContext.AppMessenger.Notify($"File not found: '{filename}'.");
                }
            }
        }

        /// <summary>
        /// Shows a blank canvas and then records the item. The order matters because
        /// OnContentChanged clears NativeItem on content changes, so setting it before the blanking
        /// could let the blank canvas wipe it.
        /// </summary>
        public async Task ShowNativeHelp(IFilesystemItem nativeItem)
        {
            await this.Content.ShowBlankCanvas(null);
            this.NativeItem = nativeItem;
        }

        /// <summary>
        /// Clears the native item.
        /// </summary>
        public void HideNativeHelp()
        {
            // Called from OnContentChanged, GetMediaLabelRecords and SetActiveMediaLabels whenever
            // real media takes over the viewer.
            this.NativeItem = null;
        }

        public void PlayClip()
        {
            // Plays between the tuned clip bounds, falling back to the timeline's full range for
            // any bound not tuned. For example, with only a 5s start tuned on a 60s timeline,
            // playback runs 5s to 60s from the current cue position.
            var timeline = this.TimelineModel.Timeline;
            var start = this.TuningModel.ClipStartTime ?? timeline.TotalRange.Begin;
            var stop = this.TuningModel.ClipStopTime ?? timeline.TotalRange.End;
            var cuePosition = timeline.Position;
            var cueRange = timeline.CueRange;
            // Runs in the background; faults are logged through HandleFaulted rather than thrown
            // to the caller.
            this.Content.PlayAll(start, stop, cuePosition, cuePosition, cueRange)
                        .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        public async Task GoToSelectedRecord()
        {
            // Blank or whitespace queries are ignored without clearing the text box.
            var query = this.GoToText;
            if (string.IsNullOrWhiteSpace(query))
            {
                return;
            }
            // If the case cannot be held, the method returns silently and the query text is kept.
            if (!this.ViewModelContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                // The text is cleared before the lookup, so it is gone whether or not the search
                // finds anything.
                this.GoToText = string.Empty;

                // Only the first match is requested and shown; other matches are ignored.
                var result = await caseContext.Repository.Read(r => r.Find(query, new FindMediaOptions(RecordRange.First)));
                var firstResult = result.FirstOrDefault();
                if (firstResult != null)
                {
                    var media = firstResult;
                    var presentationChange = await this.Content.ShowMedia(media, true);
                    // The change is recorded in the active undo service so showing the media can
                    // be undone.
                    this.AddUndoAction(presentationChange, new UserAction(UserActionType.MediaShown, media.Barcode));

                    this.ViewModelContext.AppMessenger.Notify($"Retrieved \"{firstResult.Barcode}\"");
                }
                else
                {
                    this.ViewModelContext.AppMessenger.Notify($"Not found: \"{query}\"");
                }
            }
        }

        public async Task SetClipStartPosition()
        {
            // The stop bound is the tuned stop or the timeline end, and the current position
            // becomes the new start. For example, with the stop at 30s and the position at 10s,
            // the cue range becomes 10s to 30s. With the position at 40s, a warning is shown and
            // nothing changes.
            var stop = this.TuningModel.ClipStopTime ?? this.TimelineModel.Timeline.TotalRange.End;
            var start = this.TimelineModel.Position;
            // Validation runs before any state is touched, so a rejected start leaves the tuning
            // model and timeline unchanged.
            if (!await this.ValidateRange(start, stop))
            {
                return;
            }

            this.TuningModel.ClipStartTime = start;
            this.TuningModel.IsClipStartUntuned = false;

            var timeline = this.TimelineModel.Timeline;
            // Both the timeline's cue range and the model's active range are updated together so
            // playback and the slider agree.
            timeline.CueRange = new TimeRange(start, stop);
            this.TimelineModel.ActiveRange = new TimeRange(start, stop);

            // Re-evaluates timeline command availability in the background now that the clip
            // bounds changed.
            this.ViewModelContext.CommandManager.InvalidateTimelineCommands()
                                                .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        public async Task SetClipStopPosition()
        {
            var stop = this.TimelineModel.Position;
            // Unlike SetClipStartPosition, an untuned start falls back to zero rather than the
            // timeline's range begin.
            var start = this.TuningModel.ClipStartTime ?? TimeSpan.Zero;
            if (!await this.ValidateRange(start, stop))
            {
                return;
            }

            this.TuningModel.ClipStopTime = stop;
            this.TuningModel.IsClipStopUntuned = false;

            var timeline = this.TimelineModel.Timeline;
            timeline.CueRange = new TimeRange(start, stop);
            this.TimelineModel.ActiveRange = new TimeRange(start, stop);

            this.ViewModelContext.CommandManager.InvalidateTimelineCommands()
                                                .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        public async Task SeekToClipStartPosition()
        {
            // Seeks only when a start has been tuned; otherwise this is a no-op.
            var start = this.TuningModel.ClipStartTime;
            if (start != null)
            {
                await this.TimelineModel.Timeline.Seek(start.Value, TimelineSeekOrigin.Begin);
            }
        }

        public async Task SeekToClipStopPosition()
        {
            // Seeks only when a stop has been tuned; otherwise this is a no-op.
            var stop = this.TuningModel.ClipStopTime;
            if (stop != null)
            {
                await this.TimelineModel.Timeline.Seek(stop.Value, TimelineSeekOrigin.Begin);
            }
        }

        // Shows this object's primary media in the media bar.
        public void ShowFirstPaneMediaInMediaBar()
        {
            // Uses the same record list the labels are built from, so index 0 matches the first
            // pane label.
            var mediaList = this.GetMediaLabelRecords();
            if (mediaList.Count > 0)
            {
                var message = new ShowInMediaBarMessage(mediaList[0]);
                this.ViewModelContext.AppMessenger
                                     .SendAsync(message)
                                     .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }
        }

        // Shows this object's secondary media in the media bar.
        public void ShowSecondPaneMediaInMediaBar()
        {
            var mediaList = this.GetMediaLabelRecords();
            // Requires at least two label records; with a single pane, nothing is sent.
            if (mediaList.Count > 1)
            {
                var message = new ShowInMediaBarMessage(mediaList[1]);
                this.ViewModelContext.AppMessenger
                                     .SendAsync(message)
                                     .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }
        }

        public async Task ShowActiveMediaInMediaBar()
        {
            // Falls through silently when no active media can be resolved by TryGetActiveMedia.
            if (TryGetActiveMedia(out var media))
            {
                // Ensures the default labels are set before this causes any updates.
                await Task.Delay(100);
                var message = new ShowInMediaBarMessage(media);
                this.ViewModelContext.AppMessenger
                                     .SendAsync(message)
                                     .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }
        }

        public async Task SelectActiveMediaFirstL2Media()
        {
            if (TryGetActiveMedia(out var media))
            {
                // Ensures the default labels are set before this causes any updates.
                await Task.Delay(100);
                // Navigation works from the active media's L1 parent; media without one is
                // ignored.
                var parent = media.FindL1Media();
                if (parent != null)
                { 
                    if (!this.ViewModelContext.Case.TryHold(out var caseContext))
                    {
                        return;
                    }
                    using (caseContext)
                    {
                        // Children are read inside the held case context, and the first child
                        // becomes both the media bar selection and the viewer content.
                        var children = await caseContext.Repository.Read(async r => await parent.GetChildren(r, false));
                        media = children.Cast<IMediaRecord>().FirstOrDefault();
                        if (media != null)
                        {
                            var message = new ShowInMediaBarMessage(media);
                            this.ViewModelContext.AppMessenger
                                                 .SendAsync(message)
                                                 .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                            var presentationChange = await this.Content.ShowMedia(media);
                            // Recorded as an undoable media change in the active undo service.
                            this.AddUndoAction(presentationChange, new UserAction(UserActionType.MediaShown, media.Barcode));
                        }
                    }
                }
            }
        }

        public async Task SelectActiveMediaLastL2Media()
        {
            if (TryGetActiveMedia(out var media))
            {
                // Ensures the default labels are set before this causes any updates.
                await Task.Delay(100);
                var parent = media.FindL1Media();
                if (parent != null)
                { 
                    if (!this.ViewModelContext.Case.TryHold(out var caseContext))
                    {
                        return;
                    }
                    using (caseContext)
                    {
                        // Unlike the first-child variant, children are loaded onto the parent and
                        // read from parent.Children, and the last entry is chosen.
                        await parent.LoadChildren(caseContext.Repository);
                        media = parent.Children.Cast<IMediaRecord>().LastOrDefault();
                        if (media != null)
                        {
                            var message = new ShowInMediaBarMessage(media);
                            this.ViewModelContext.AppMessenger
                                                 .SendAsync(message)
                                                 .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                            var presentationChange = await this.Content.ShowMedia(media);
                            this.AddUndoAction(presentationChange, new UserAction(UserActionType.MediaShown, media.Barcode));
                        }
                    }
                }
            }
        }

        #endregion Public Methods


        #region Protected Methods

        /// <summary>
        /// Keeps ActiveUndoService in step with the bound content: presentation content uses the
        /// shared presentation history, and anything else uses the viewer's own.
        /// </summary>
        protected override void BindContent(ICanvasList content)
        {
            base.BindContent(content);
            if (content == this.PresentationContext.PresentationContent)
            {
                this.ActiveUndoService = this.PresentationContext.UndoService;
            }
            else
            {
                this.ActiveUndoService = this.ViewerUndoService;
            }
        }

        /// <summary>
        /// With nullable operands, the comparison is false when either side is null, so a missing
        /// bound always passes. Equal start and stop are rejected.
        /// </summary>
        private async Task<bool> ValidateRange(TimeSpan? start, TimeSpan? stop)
        {
            if (start >= stop)
            {
                const string msg = "The clip start time must fall before the stop time.";
                await this.NavigationService.ShowWarningDialog(msg, "Error");

                return false;
            }

            return true;
        }

        /// <summary>
        /// A designation animation playing on a script canvas takes priority. Otherwise, the
        /// referring record of the content's active record set is used, and false is returned only
        /// when that set is empty.
        /// </summary>
        protected bool TryGetActiveMedia(out IMediaRecord record)
        {
            record = null;
            var canvas = this.ActiveCanvas as ScriptCanvas;
            if (canvas != null)
            {
                if (canvas.CurrentScene is DesignationAnimation animation)
                {
                    record = animation.Record;
                    return true;
                }
            }
            var activeRecordSet = this.Content.ActiveRecordSet;
            if (activeRecordSet.IsEmpty)
            {
                return false;
            }
            record = activeRecordSet.ReferringRecord;

            return true;
        }

        /// <summary>
        /// Runs each time the viewer view is shown; the handlers added here are removed in
        /// OnViewDisappeared.
        /// </summary>
        protected override void OnViewAppeared()
        { 
            base.OnViewAppeared();

            // We bind these here since the ViewerVM is a singleton and we
            // want the bindings to happen only while it is active to reduce
            // overhead.
            this.PresentationContext.UndoService.Changed += this.UndoService_Changed;
            // Both histories are watched because BindContent can switch between them while the
            // view is shown.
            this.ViewerUndoService.Changed += this.UndoService_Changed;

            if (!this.PresentationContext.IsPresentingOnAir)
            {
                // Check if there is selected record in the media bar, and if so
                // also check it matches the actively rendered media, in which case
                // we will ignore l2 selections since there is no l2 display in viewer
                var selected = this.NavigationService
                                   .MediaBar
                                   .ActiveContent?.SelectedItems
                                                  .FirstOrDefault();
                // When off air, nothing is done if the media bar has no selection or the selected
                // record is already drawn in the viewer.
                if (selected == null || 
                    this.Content.DescendantMediaDrawings.Any(m => m.RecordSet.MediaRecord?.IsEquivalent(selected) ?? false))
                {
                    return;
                }

                // A selection that is not media itself is resolved through its attachment; if
                // neither yields an IMediaRecord, nothing is shown.
                var media = selected as IMediaRecord ?? Record.GetAttachmentOrSelf(selected) as IMediaRecord;
                if (media != null)
                {
                    this.Content.ShowMedia(media)
                                .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                }
            }
        }

        /// <summary>
        /// Unsubscribes the same handlers OnViewAppeared added, so a hidden viewer no longer
        /// refreshes undo state.
        /// </summary>
        protected override void OnViewDisappeared()
        {
            base.OnViewDisappeared();

            this.PresentationContext.UndoService.Changed -= this.UndoService_Changed;
            this.ViewerUndoService.Changed -= this.UndoService_Changed;

            // Playback is paused only when not presenting on air, leaving on-air playback
            // untouched.
            if (!this.PresentationContext.IsPresentingOnAir)
            {
                // Stop playback while viewer is hidden
                this.Content.PauseAll();
            }
        }

        /// <summary>
        /// Adapts the tuning state to media entering or leaving the viewer. Changes without
        /// audiovisual media leave tuning untouched.
        /// </summary>
        protected override void OnContentChanged(IReadOnlyArray<CanvasDrawing> added, IReadOnlyArray<CanvasDrawing> removed)
        {
            base.OnContentChanged(added, removed);

            // Hide filesystem info if we present something
            if (this.HasNativeItem)
            {
                // Any new content replaces the native file help.
                this.HideNativeHelp();
            }

            // Media is gathered from each changed drawing and its descendants, with drawings
            // lacking a media record dropped.
            var removedMedia = removed.SelectMany(r => r.FindRelations<AudiovisualDrawing>(RelationScope.CurrentAndDescendants))
                                   .Select(r => r.RecordSet.MediaRecord)
                                   .WhereNotNull()
                                   .ToReadOnly();

            var addedMedia = added.SelectMany(r => r.FindRelations<AudiovisualDrawing>(RelationScope.CurrentAndDescendants))
                                  .Select(r => r.RecordSet.MediaRecord)
                                  .WhereNotNull()
                                  .ToReadOnly();

            // Initialize navigation if we changed tracks, if we get fancier we could check for MediaRecord change
            if (removedMedia.Count > 0 || addedMedia.Count > 0)
            {
                // Any change in audiovisual media discards the previous clip tuning before the new
                // media is examined.
                TuningModel.Reset();
                // Tuning is enabled when the added media includes a segment or clip, even if no
                // Clip instance is found below.
                if (addedMedia.Any(a => a.IsOfAnyType<AudiovisualSegment, Clip>()))
                {
                    var clip = addedMedia.OfType<Clip>().FirstOrDefault();
                    if (clip != null)
                    {
                        // A scene is detected when any added audiovisual drawing carries a scene
                        // record.
                        var isScene = added.SelectMany(r => r.FindRelations<AudiovisualDrawing>(RelationScope.CurrentAndDescendants))
                                           .Select(r => r.RecordSet.SceneRecord)
                                           .WhereNotNull()
                                           .Any();
                        this.TuningModel.Clip = clip;
                        this.TuningModel.IsClipStartUntuned = false;
                        this.TuningModel.IsClipStopUntuned = false;
                        this.TimelineModel.Timeline.IsPositionRestrictedToCueRange = false;
                        // For a scene clip, the cue range keeps its prior value, while position
                        // restriction to the cue range is still turned off above.
                        if (!isScene)
                        {
                            // Scenes may have a shorter duration than the underlying clip causing the
                            // timeline to artificially truncate clips that play longer, so only set the cue
                            // range when we're playing a non-scene clip directly.
                            this.TimelineModel.Timeline.CueRange = clip.TimeRange;
                        }
                    }
                    this.TuningModel.CanTuneClip = true;
                }
                else
                {
                    this.TuningModel.CanTuneClip = false;
                }
            }
        }

        /// <summary>
        /// The available size is recomputed before the base handler runs, so any base logic sees
        /// the resolution for the new display.
        /// </summary>
        protected override void OnDisplayChanged()
        {
            this.OnAvailableSizeChanged();
            base.OnDisplayChanged();
        }

        protected override void OnAvailableSizeChanged()
        {
            // Without per-display DPI scaling, the resolution equals the available size.
            var availSize = this.AvailableSize;
            // The size is multiplied by the display's DPI scale, or by 1 when not shown on a
            // display. For example, an 800 by 600 area on a 1.5 scale display renders at 1200 by
            // 900.
            if (this.Settings.IsPerDisplayDpiScalingEnabled)
            {
                // Render directly at the display's scale, so media tied to the physical display size
                // isn't in turn, re-scaled down by the framework by the same amount, off the render.
                availSize *= this.ShownOn?.DpiScale ?? new Vector(1.0f);
            }
            this.AvailableResolution = availSize;
        }

        /// <summary>
        /// The base update and the label rebuild run inside the scope from
        /// BeginNotifySuspensionScope, which is disposed when the block ends.
        /// </summary>
        protected override void OnActiveRecordChanged(MediaRecordSet activeRecords)
        {
            using(this.BeginNotifySuspensionScope())
            {
                base.OnActiveRecordChanged(activeRecords);
                UpdateMediaLabels();

                // Now (re)enable the clip timeline slider after any content change.
                if (activeRecords.MediaSourceRecord is AudiovisualSegment)
                {
                    // Only re-enables tuning; tuning is not disabled here for non-segment sources,
                    // since OnContentChanged decides that.
                    this.TuningModel.CanTuneClip = true;
                }
            }
        }

        /// <summary>
        /// Chooses which records the pane labels describe: none when blanked or empty, a single
        /// scene on a script canvas, link attachments when every record is a link, and plain media
        /// records otherwise.
        /// </summary>
        protected override IReadOnlyArray<IMediaRecord> GetMediaLabelRecords()
        {
            // A blanked canvas yields no labels but keeps any native item help.
            if (this.Content.IsBlanked())
            {
                return ReadOnlyArray<IMediaRecord>.Empty;
            }
            var activeRecords = this.Content
                                    .DescendantMediaRecords
                                    .ToArray();
            // With no media drawn, the native help is also dropped.
            if (activeRecords.Length == 0)
            {
                this.HideNativeHelp();
                return ReadOnlyArray<IMediaRecord>.Empty;
            }

            // If this is in fact a scene, then it's not an alternate camera view, so return only that, but not its child video.
            if (this.Content.ActiveCanvas is ScriptCanvas)
            {
                // Scenes are deduplicated by equivalence, so several drawings of one scene count
                // as one.
                var scenes = activeRecords.Select(s => s.ReferringRecord)
                                          .OfType<ISceneRecord>()
                                          .DistinctByEquivalence()
                                          .ToReadOnly();
                // Only exactly one distinct scene collapses the labels to that scene; several
                // scenes fall through to the later cases.
                if (scenes.Count == 1
                    && scenes[0] is ISceneRecord scene)
                {
                    return scene.AsReadOnlyArrayOf();
                }
            }

            // If links were used, then show their attachment as media
            if (activeRecords.All(s => s.ReferringRecord is Link))
            {
                // Reached only when the list is non-empty and every referring record is a link.
                // Links without an attachment are dropped.
                return activeRecords.Select(s => (s.ReferringRecord as Link)?.Attachment)
                                    .WhereNotNull()
                                    .ToReadOnly();
            }

            // Records with no media record are skipped, so the result can be shorter than the
            // drawn set.
            return activeRecords.SelectToReadOnlyWhereNotNull(s => s.MediaRecord);
        }

        /// <summary>
        /// Extends the base label update with the placeholder text and the L1/L2 navigation labels.
        /// </summary>
        protected override void UpdateMediaLabels(IReadOnlyArray<IMediaRecord> records)
        {
            base.UpdateMediaLabels(records);

            // An empty first pane label means nothing is labelled, so the placeholder is shown and
            // navigation hidden.
            if (string.IsNullOrEmpty(this.FirstPaneMediaLabel))
            {
                this.FirstPaneMediaLabel = Resources.Presentation_NoMediaSelected;

                this.ShowNavigation = false;
            }
            else
            {
                // The media used for navigation labels is chosen from the content's active record
                // set.
                var active = this.Content.ActiveRecordSet;
                var activeMedia = active.MediaRecord;
                // A referring scene overrides the media record, matching the scene handling in
                // GetMediaLabelRecords.
                if (active.ReferringRecord is ISceneRecord s)
                {
                    activeMedia = s;
                }

                // A link resolves to its attachment, so navigation is computed for the attached
                // media.
                if (activeMedia is Link l)
                {
                    activeMedia = l.Attachment;
                }

                // Label loading is fire-and-forget; faults are logged in the background.
                this.SetActiveMediaLabels(activeMedia)
                    .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }
        }

        /// <summary>
        /// Fills the first and last L2 navigation labels from the active media's L1 parent and
        /// subscribes the records involved so their changes refresh the labels.
        /// </summary>
        protected async Task SetActiveMediaLabels(IMediaRecord activeMedia)
        {
            using (this.BeginNotifySuspensionScope())
            {
                // Holds all set labels to bind notifications from to ensure label updates.
                var records = new List<IMediaRecord>();

                // A null active media is treated like media without a parent.
                var parent = activeMedia?.FindL1Media();

                if (parent == null)
                {
                    this.MediaFirstLabel = string.Empty;
                    this.MediaLastLabel = string.Empty;

                    this.ShowNavigation = false;
                }
                else
                {
                    // If the case cannot be held, the labels keep their previous values.
                    if (!this.ViewModelContext.Case.TryHold(out var caseContext))
                    {
                        return;
                    }
                    using (caseContext)
                    {
                        records.Add(parent);
                        // Children are read with the same GetChildren call as
                        // SelectActiveMediaFirstL2Media, so the first label matches what that
                        // command selects.
                        var children = await caseContext.Repository.Read(async r => await parent.GetChildren(r, false));
                        var firstChild = children.FirstOrDefault();
                        var lastChild = children.LastOrDefault();

                        // Both are null only when the parent has no children.
                        if (firstChild == null && lastChild == null)
                        {
                            this.MediaFirstLabel = string.Empty;
                            this.MediaLastLabel = string.Empty;

                            this.ShowNavigation = false;
                        }
                        else
                        {
                            // Bind notifications from all label tracks.
                            if (firstChild != null)
                            {
                                records.Add(firstChild);
                            }

                            if (lastChild != null)
                            {
                                records.Add(lastChild);
                            }

                            // The parent and both ends are subscribed through the
                            // MediaLabelRecords setter, so renaming any of them re-runs the label
                            // update.
                            this.MediaLabelRecords = records.ToReadOnly();

                            // Pane labels are reduced by BarcodeHelper before comparison with
                            // child barcodes.
                            var firstLabel = BarcodeHelper.ReduceBarcode(this.FirstPaneMediaLabel, 2);
                            var secondLabel = BarcodeHelper.ReduceBarcode(this.SecondPaneMediaLabel, 2);
                            // A child counts as active only when the active media is an L2 media
                            // and its barcode matches either pane label. For example, if the first
                            // pane shows the first child, MediaFirstLabel becomes empty.
                            var isFirstActive = firstChild != null && activeMedia is IL2Media && (firstLabel == firstChild.Barcode || secondLabel == firstChild.Barcode);
                            var isLastActive = lastChild != null && activeMedia is IL2Media && (firstLabel == lastChild.Barcode || secondLabel == lastChild.Barcode);
                            this.MediaFirstLabel = !isFirstActive ? firstChild?.Barcode ?? string.Empty : string.Empty;
                            // The last label is also blanked when the last child's barcode equals
                            // the first child's, as with a single child, so it is not shown twice.
                            this.MediaLastLabel = !isLastActive && lastChild?.Barcode != firstChild?.Barcode ? lastChild?.Barcode ?? string.Empty : string.Empty;

                            this.ShowNavigation = true;
                            this.HideNativeHelp();
                            // The next and previous L2 commands are re-evaluated now that
                            // navigation is available.
                            this.Commands.Presentation.ShowNextL2Media.Invalidate();
                            this.Commands.Presentation.ShowPreviousL2Media.Invalidate();
                        }
                    }
                }
            }
        }

        #endregion Protected Methods

        #region Private Methods

        /// <summary>
        /// Subscribes each record and, for child media, its parent as well, so a parent change also
        /// refreshes the labels.
        /// </summary>
        private void BindRecords(IReadOnlyArray<IRecord> records)
        {
            foreach (var record in records)
            {
                record.ChangedAsync += this.MediaLabelRecordChanged;
                if (record is IChildMediaRecord)
                {
                    ((IChildMediaRecord)record).Parent.ChangedAsync += this.MediaLabelRecordChanged;
                }
            }
        }

        /// <summary>
        /// Mirrors BindRecords exactly, removing the handler from each record and its parent.
        /// </summary>
        private void UnbindRecord(IReadOnlyArray<IRecord> records)
        {
            foreach (var record in records)
            {
                record.ChangedAsync -= this.MediaLabelRecordChanged;
                if (record is IChildMediaRecord)
                {
                    ((IChildMediaRecord)record).Parent.ChangedAsync -= this.MediaLabelRecordChanged;
                }
            }
        }

        /// <summary>
        /// Any change to a subscribed record rebuilds the labels through the parameterless
        /// UpdateMediaLabels.
        /// </summary>
        private Task MediaLabelRecordChanged(object sender, EventArgs e)
        {
            return TaskHelper.InvokeAndReturnAsTask(this.UpdateMediaLabels);
        }

        /// <summary>
        /// Refreshes the undo and redo bindings in the background after either watched undo history
        /// changes.
        /// </summary>
        private void UndoService_Changed(object sender, EventArgs e)
        {
            TaskHelper
                .RunChecked(async () => {
                    // Do UI update using an arbitrary delay after a change to
                    // ensure the media viewer is actively drawing the upcoming
                    // change, which is not observed synchronously and may otherwise
                    // yield a false positive, where a change is identified as
                    // having been drawn to the viewer, but is not actually yet.
                    await Task.Delay(250);
                    // Only the bindable properties are re-raised; the values are read from
                    // UndoService when bindings requery.
                    this.OnPropertyChanged("CanUndo");
                    this.OnPropertyChanged("CanRedo");
                    this.OnPropertyChanged("UndoCaption");
                    this.OnPropertyChanged("RedoCaption");
                })
                .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        #endregion Private Methods

        #endregion Methods

        #region Properties

        /// <summary>
        /// Shortcut to the shared presentation undo history.
        /// </summary>
        protected IUndoService PresentationUndoService => this.PresentationContext.UndoService;
        /// <summary>
        /// Changing it re-raises the undo-related properties, since CanUndo, CanRedo and the
        /// captions all read through UndoService, which returns this value.
        /// </summary>
        protected IUndoService ActiveUndoService
        {
            get { return _activeUndoService; }
            set
            {
                // Assigning the same service returns early without raising any notifications.
                if (!this.Notifier.SetProperty(ref _activeUndoService, value, out _, true))
                    return;

                this.OnPropertyChanged("CanUndo");
                this.OnPropertyChanged("CanRedo");
                this.OnPropertyChanged("UndoCaption");
                this.OnPropertyChanged("RedoCaption");
                this.OnPropertyChanged("UndoService");
                this.OnPropertyChanged("ActiveUndoService");
            }
        }

        /// <summary>
        /// Holds the records whose changes refresh the labels; assignment moves the change
        /// subscriptions from the old records to the new ones.
        /// </summary>
        public IReadOnlyArray<IMediaRecord> MediaLabelRecords
        {
            get { return _records; }
            set
            {
                // A sequence equivalent to the current one is ignored, keeping existing
                // subscriptions intact.
                if (value is not null && value.IsSequenceEquivalent(_records))
                {
                    return;
                }
                if (!this.Notifier.SetProperty(ref _records, value, out var previous, true, nameof(this.MediaLabelRecords)))
                {
                    return;
                }
                // The previous records are unsubscribed before the new ones are subscribed, so a
                // record present in both ends up with a single subscription.
                if (previous is not null)
                {
                    UnbindRecord(previous);
                }
                if (value is not null)
                {
                    // Null clears the list, leaving nothing subscribed.
                    BindRecords(value.ToReadOnly());
                }
                this.OnPropertyChanged("MediaLabelRecords");
            }
        }

        public override IPresentationToolbarSettings ToolbarSettings => this.Settings.ViewerToolbarSettings;

        public IUndoService ViewerUndoService { get; }

        public ITuningViewModel TuningModel { get; }

        /// <summary>
        /// Every undo property reads through here, so it always reflects the service BindContent
        /// last chose.
        /// </summary>
        public override IUndoService UndoService => this.ActiveUndoService;

        /// <summary>
        /// True for any text that is not empty or whitespace, matching the check GoToSelectedRecord
        /// applies.
        /// </summary>
        public bool HasGoToText => !string.IsNullOrWhiteSpace(this.GoToText);

        /// <summary>
        /// Changing the text also notifies HasGoToText, since it is derived from this value.
        /// </summary>
        public string GoToText
        {
            get { return _gotoText; }
            set
            {
                if (!this.Notifier.SetProperty(ref _gotoText, value, out _, true))
                    return;

                OnPropertyChanged("HasGoToText");
                OnPropertyChanged("GoToText");
            }
        }

        /// <summary>
        /// Set to false whenever labels are cleared and to true when SetActiveMediaLabels finds
        /// children.
        /// </summary>
        public bool ShowNavigation
        {
            get { return _showNavigation; }
            set { this.Notifier.SetProperty(ref _showNavigation, value); }
        }

        /// <summary>
        /// Empty when there is no first child or it is already the active media.
        /// </summary>
        public string MediaFirstLabel
        {
            get { return _mediaFirstLabel; }
            private set
            {
                if (!this.Notifier.SetProperty(ref _mediaFirstLabel, value, out _, true))
                    return;

                this.OnPropertyChanged("MediaFirstLabel");
            }
        }

        /// <summary>
        /// Empty when there is no last child, it is active, or it equals the first child.
        /// </summary>
        public string MediaLastLabel
        {
            get { return _mediaLastLabel; }
            private set
            {
                if (!this.Notifier.SetProperty(ref _mediaLastLabel, value, out _, true))
                    return;

                this.OnPropertyChanged("MediaLastLabel");
            }
        }

        ///<summary>
        ///Gets or sets the current native file item
        ///</summary>
        public IFilesystemItem NativeItem
        {
            get { return _nativeItem; }
            private set
            {
                // Changing the item also notifies HasNativeItem, since that property is derived
                // from it.
                if (!this.Notifier.SetProperty(ref _nativeItem, value, out _, true))
                    return;

                OnPropertyChanged("HasNativeItem");
                OnPropertyChanged("NativeItem");
            }
        }

        /// <summary>
        /// Checked in OnContentChanged to drop help text once content is shown.
        /// </summary>
        public bool HasNativeItem => this.NativeItem is not null;

        /// <summary>
        /// False when no undo service is active; the same fallback pattern gives the captions an
        /// empty string.
        /// </summary>
        public override bool CanUndo => this.UndoService?.CanUndo ?? false;

        public override bool CanRedo => this.UndoService?.CanRedo ?? false;

        public override string RedoCaption => this.UndoService?.RedoCaption ?? string.Empty;

        public override string UndoCaption => this.UndoService?.UndoCaption ?? string.Empty;

        #endregion Properties
    }
}
