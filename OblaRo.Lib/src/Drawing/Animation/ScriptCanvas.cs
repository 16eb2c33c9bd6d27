/*
 * Plays a script record as a sequence of scenes on a canvas that layers four element containers:
 * timeline, text, media and video. ShowScene and its relatives turn an index into a MediaAnimation
 * through GetScene, which rebuilds every scene's time range and may reuse a prefetched scene.
 * ChangeScene then loads that scene and swaps it in as CurrentScene, and AutoPlay can start it
 * afterwards. While a scene plays, its position and end events are forwarded to the script
 * timeline, the element list and auto-advance. Visibility and content changes end in
 * UpdateContainerLayouts, which recomputes the normalized bounds of all four layouts from
 * settings, overrides and active elements, while SyncLock guards the current, pending, preloaded
 * and preloading scene fields that background preload tasks share.
 */
using ITimeline = OblaRo.Graphics.Animation.ITimeline;
using IPlaybackState = OblaRo.Graphics.Animation.IPlaybackState;
namespace OblaRo.Drawing.Animation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using OblaRo.Collections;
    using OblaRo.Data;
    using OblaRo.Extensions;
    using OblaRo.Models;
    using OblaRo.Services;
    using OblaRo.Settings;
    using OblaRo.Spatial;
    using OblaRo.Utils;
    using OblaRo.ViewModels.Presentation;

    public class ScriptCanvas : Canvas, IScriptCanvas
    {
        /// <summary>
        /// Under SyncLock, each ChangeScene call that passes its duplicate check cancels and
        /// replaces this source, and CleanUp cancels it too; an earlier ChangeScene that is still
        /// loading then stops at its next cancellation check and returns CanvasChange.None.
        /// </summary>
        CancellationTokenSource _sceneChangeCancellationTokenSource;

        /// <summary>
        /// Belongs to the newest background preload; PreloadScene cancels the previous source
        /// first, so an older preload that has not yet passed its checks throws, unloads its scene
        /// and clears PreloadingScene.
        /// </summary>
        CancellationTokenSource _scenePreloadCancellationTokenSource;

        private IMediaAnimation _currentScene;

        private ITimeline _sceneTimeline;

        public event EventHandler SceneChanged;

        /// <summary>
        /// InvalidateScenes sets this flag; the next GetScene reloads the script's children, their
        /// media attachments and the timeline entries, then clears it.
        /// </summary>
        private bool IsScenesInvalidated { get; set; }

        /// <summary>
        /// Script-wide timeline: GetScene narrows its offset and cue range to the summed scene
        /// durations, and scene position changes seek it to the scene's begin plus the
        /// scene-relative position.
        /// </summary>
        private OffsetTimeline ScriptTimelineInternal { get; }

        /// <summary>
        /// Scene that a background preload is still loading; GetScene may hand it out for a
        /// matching index before loading finishes, and the preload task clears it once it moves the
        /// scene into PreloadedScene.
        /// </summary>
        private MediaAnimation PreloadingScene { get; set; }

        /// <summary>
        /// Loaded next scene; GetScene takes it out of this field under SyncLock, using it when the
        /// index matches and unloading it otherwise.
        /// </summary>
        private MediaAnimation PreloadedScene { get; set; }

        /// <summary>
        /// Case context held from the first reference to the last; its presence also tells
        /// OnLastReferenceRemoved that the script change handlers are attached.
        /// </summary>
        private ICaseContext CaseContext { get; set; }

        /// <summary>
        /// Null means text follows GetDefaultTextVisibility; UpdateContainerLayouts honours a
        /// stored value only while the current scene is a DesignationAnimation.
        /// </summary>
        private bool? TextVisibilityOverride { get; set; }

        /// <summary>
        /// Null means video follows GetDefaultVideoVisibility; as with text, UpdateContainerLayouts
        /// honours a stored value only during designation scenes.
        /// </summary>
        private bool? VideoVisibilityOverride { get; set; }

        /// <summary>
        /// Null lets the active linked media element's own SplitScreen flag decide; a stored value
        /// wins while a LinkedMediaElement is active.
        /// </summary>
        private bool? SplitScreenOverride { get; set; }

        public RangeLayout VideoLayout { get; } = new RangeLayout();

        public RangeLayout TimelineLayout { get; } = new RangeLayout();

        public RangeLayout TextLayout { get; } = new RangeLayout();

        public RangeLayout MediaLayout { get; } = new RangeLayout();

        public DesignationSettings DesignationSettings { get; }

        public bool AutoStartWaitTimers { get; set; }

        public bool AutoStartAudiovisuals { get; set; }

        public bool AutoStartDesignations { get; set; }

        public TimelineDrawing TimelineDrawing { get; }

        /// <summary>
        /// TimeRange.Empty when no scene is current.
        /// </summary>
        public TimeRange CurrentSceneRange => this.CurrentScene?.Range ?? TimeRange.Empty;

        /// <summary>
        /// Scene that ChangeScene has started loading but not yet made current; ChangeScene rejects
        /// a second request for the same scene, and preloads skip its index.
        /// </summary>
        public IMediaAnimation PendingScene { get; set; }

        public IMediaAnimation CurrentScene
        {
            get { return this._currentScene; }
            private set
            {
                // When SetProperty reports no change, no handlers are moved and no notifications
                // are raised.
                if (
                    !this.Notifier.SetProperty(
                        ref this._currentScene,
                        value,
                        out var oldValue))
                {
                    return;
                }

                // Event subscriptions follow the current scene: the old scene's Ended and position
                // handlers are detached before the new scene's are attached, so a scene that stops
                // being current no longer reaches this canvas's handlers.
                if (oldValue != null)
                {
                    oldValue.Ended -= this.HandleSceneEnded;
                    oldValue.TimelinePositionChanged -= this.HandleSceneTimelinePositionChanged;
                }

                if (value != null)
                {
                    value.Ended += this.HandleSceneEnded;
                    value.TimelinePositionChanged += this.HandleSceneTimelinePositionChanged;
                }

                // SceneChanged is raised with sync: false, ahead of the property notifications for
                // CurrentSceneRange and CurrentScene, both of which derive from the new value.
                this.Notifier.RaiseEvent(
                    this.SceneChanged,
                    sync: false);

                this.OnPropertyChanged(
                    nameof(this.CurrentSceneRange));

                this.OnPropertyChanged(nameof(this.CurrentScene));
                this.OnPropertyChanged();
            }
        }

        public ScriptElementList Elements { get; }

        public ElementContainer MediaElementContainer { get; }

        public ElementContainer VideoElementContainer { get; }

        public ElementContainer TextElementContainer { get; }

        public ElementContainer TimelineElementContainer { get; }

        /// <summary>
        /// Reaches the media container through the internal child list, whose MediaContainer
        /// property returns the last MediaContainer child; the list re-adds one whenever a change
        /// would leave none.
        /// </summary>
        public override MediaContainer MediaContainer =>
            ((MediaElementContainerInternal)this.MediaElementContainer).Children?.MediaContainer;

        public bool IsSceneEnded
        {
            get
            {
                // Ended means paused and within 15 ticks (1.5 microseconds) of the cue range end;
                // a timeline that is paused earlier, or still playing at the end, does not count
                // as ended.
                return (this.SceneTimeline.IsPaused) &&
                    (this.SceneTimeline.Position.IsEquivalent(
                        this.SceneTimeline.CueRange.End,
                        Tolerance.Offset((float)System.TimeSpan.FromTicks(15).TotalSeconds)));
            }
        }

        public IScriptRecord Script { get; }

        public ITimeline ScriptTimeline
        {
            get { return this.ScriptTimelineInternal; }
        }

        public ITimeline SceneTimeline
        {
            // Falls back to the empty timeline, so readers get a non-null timeline before the
            // first scene loads.
            get { return this._sceneTimeline ?? OblaRo.Drawing.Animation.Timeline.Empty; }
            set
            {
                if (!this.Notifier.SetProperty(
                        ref this._sceneTimeline,
                        value,
                        out var _))
                {
                    return;
                }

                // Timeline is announced as well, because IsEmpty reads Timeline.
                this.OnPropertyChanged(nameof(this.Timeline));
                this.OnPropertyChanged();
            }
        }

        public bool IsEmpty { get { return this.Timeline.IsEmpty; } }

        public ScriptCanvas(
            IScriptRecord script,
            ICanvasContext canvasContext,
            DesignationSettings settings)
            : base(canvasContext)
        {
            this.DesignationSettings = settings;
            // The source has no clock of its own and spans zero to TimeSpan.MaxValue until
            // GetScene sets the offset and cue range to the script's total duration.
            this.ScriptTimelineInternal = new OffsetTimeline
            {
                Source = new Timeline(
                    hasOwnClock: false,
                    new TimeRange(System.TimeSpan.Zero, System.TimeSpan.MaxValue))
            };

            // The ZIndex values order the containers as timeline 7, text 8, media 9 and video 10,
            // independent of the order in which they are added as children below.
            this.TimelineElementContainer = new ElementContainer(canvasContext)
            {
                ZIndex = 7,
                Layout = this.TimelineLayout,
                Mask = null,
                AutoGenerateMask = false
            };

            this.TextElementContainer = new ElementContainer(canvasContext)
            {
                ZIndex = 8,
                Layout = this.TextLayout,
                AutoGenerateMask = false
            };

            // The media container uses the internal subclass so it keeps a MediaContainer child;
            // unlike the other three containers, it is not constrained to its layout bounds.
            this.MediaElementContainer = new MediaElementContainerInternal(this)
            {
                ZIndex = 9,
                Layout = this.MediaLayout,
                AutoGenerateMask = false,
                Mask = null,
                IsConstrainedToLayoutBounds = false
            };

            this.VideoElementContainer = new ElementContainer(canvasContext)
            {
                ZIndex = 10,
                Layout = this.VideoLayout,
                AutoGenerateMask = false,
                Mask = null
            };

            this.Script = script;

            this.Children.Add(this.TextElementContainer);
            this.Children.Add(this.MediaElementContainer);
            this.Children.Add(this.VideoElementContainer);
            this.Children.Add(this.TimelineElementContainer);

            // Active-element changes and container visibility changes both end in
            // UpdateContainerLayouts through HandleContainerChanged.
            this.Elements = new ScriptElementList(this);
            this.Elements.ActiveElementChanged += this.HandleContainerChanged;

            this.TextElementContainer.VisibleChanged += this.HandleContainerChanged;
            this.VideoElementContainer.VisibleChanged += this.HandleContainerChanged;
            this.TextElementContainer.VisibleChanged += this.HandleContainerChanged;
            this.TimelineElementContainer.VisibleChanged += this.HandleContainerChanged;

            // A timeline script gets one TimelineElement beginning at TimeSpan.MinValue, which
            // precedes every script position, along with its initial visible date range and
            // entries; GetScene refreshes both after an invalidation.
            if (this.Script is TimelineScript)
            {
                this.TimelineDrawing = new TimelineDrawing(canvasContext);
                var element = new TimelineElement(
                    System.TimeSpan.MinValue,
                    this.TimelineDrawing,
                    canvasContext);

                this.Elements.Add(this.TimelineElementContainer, element);
                this.UpdateTimelineScriptVisibleRange();
                this.TimelineDrawing.Entries.SetItems(this.BuildTimelineEntries());
            }
        }

        public override async Task<ReferenceHoldingList<Canvas>> CloneWithReference(
            CancellationToken token = default)
        {
            // The script to clone is found from the data: the first descendant MediaDrawing's
            // referring record, when it is a scene record whose parent is a script.
            var record = this.Children.DescendantMediaDrawings
                .OfType<MediaDrawing>()
                .ToReadOnly()
                .SelectToReadOnly(c => c.RecordSet.ReferringRecord)
                .FirstOrDefault()
                as ISceneRecord;

            // When no scene record with a script parent is found, cloning falls back to the base
            // canvas behaviour.
            if(record?.Parent is not IScriptRecord script)
            {
                return await base.CloneWithReference(token);
            }

            var cloned = new ReferenceHoldingList<Canvas>();
            // The clone reproduces the current scene index (0 when there is none) and the scene
            // position instead of copying drawings.
            var sceneIndex = this.CurrentScene?.Index ?? 0;
            var scenePosition = this.SceneTimeline.Position;

            var canvas = new ScriptCanvas(
                script,
                canvasContext: this.CanvasContext,
                settings: this.DesignationSettings)
            {
                AutoStartWaitTimers = this.AutoStartWaitTimers,
                AutoStartAudiovisuals = this.AutoStartAudiovisuals,
                AutoStartDesignations = this.AutoStartDesignations
            };

            // The reference is held during loading because GetScene and ChangeScene both return
            // nothing on a canvas without a held reference.
            using (canvas.HoldReference())
            {
                // doNotAutoPlay keeps the clone paused, so the seek below leaves it at the same
                // position as this canvas.
                await canvas.ShowScene(sceneIndex, doNotAutoPlay: true);
                await canvas.SceneTimeline.Seek(scenePosition);
                cloned.Add(canvas);
            }

            return cloned;
        }

        // --- Media ---

        public Change<bool> ToggleText()
        {
            // The requested state is the opposite of what the text container currently shows.
            var isVisible = !this.Elements.IsActiveContentVisible(this.TextElementContainer);
            var defaultVisibility = this.GetDefaultTextVisibility();

            // An override is recorded only when the request departs from the default; toggling
            // back to the default clears it, so later scenes follow their own defaults again.
            if (isVisible != defaultVisibility)
            {
                this.TextVisibilityOverride = isVisible;
            }
            else
            {
                this.TextVisibilityOverride = null;
            }

            var change = this.SetTextVisibility(isVisible);
            // When the layout pass reverts the request, the override is dropped. For example, on a
            // non-designation scene the default hides text; toggling on stores true, but
            // UpdateContainerLayouts ignores overrides outside designation scenes and hides the
            // text again, so change.Value is false and the override is cleared.
            if (change.Value != isVisible)
            {
                this.TextVisibilityOverride = null;
            }

            return change;
        }

        public Change<bool> ToggleLinkedSplitScreen()
        {
            // A stored override wins; otherwise the active linked element's SplitScreen flag is
            // used, and false when no linked element is active.
            var isSplit = this.SplitScreenOverride;
            if (isSplit is null)
            {
                var element = this.Elements.GetActiveElement(this.MediaElementContainer) as LinkedMediaElement;
                isSplit = element?.SplitScreen ?? false;
            }

            return this.SetLinkedSplitScreen(!isSplit.Value);
        }

        public Change<bool> SetLinkedSplitScreen(bool isSplitScreen)
        {
            // The previous value reported is the override, or false when there was none, even if a
            // linked element was split through its own flag.
            var wasSplitScreen = this.SplitScreenOverride ?? false;
            this.SplitScreenOverride = isSplitScreen;

            this.UpdateContainerLayouts();

            return Change.Create(isSplitScreen, wasSplitScreen);
        }

        public Change<bool> SetTextVisibility(bool isVisible)
        {
            // When scrolling text is disabled in settings, nothing changes and (false, false) is
            // returned.
            if (!this.DesignationSettings.ScrollingTextSettings.IsVisible)
            {
                return Change.Create(false, false);
            }

            var wasVisible = this.Elements.IsActiveContentVisible(this.TextElementContainer);

            // Asking for the state already shown returns early without a layout pass.
            if(wasVisible == isVisible)
            {
                return Change.Create(isVisible, wasVisible);
            }

            // Showing goes through the element list so the active element's content becomes
            // visible; hiding only turns off the container itself.
            if (isVisible)
            {
                this.Elements.SetActiveContentVisible(
                    this.TextElementContainer,
                    isVisible);
            }
            else
            {
                this.TextElementContainer.IsVisible = false;
            }

            this.UpdateContainerLayouts();

            // Visibility is read again after the layout pass, because UpdateContainerLayouts can
            // reverse the request according to defaults and overrides.
            isVisible = this.Elements.IsActiveContentVisible(this.TextElementContainer);
            return Change.Create(isVisible, wasVisible);
        }

        public Change<bool> ToggleVideo()
        {
            // Same override bookkeeping as ToggleText, measured against GetDefaultVideoVisibility.
            var isVisible = !this.IsVideoVisible();
            var defaultVisibility = this.GetDefaultVideoVisibility();
            if (isVisible != defaultVisibility)
            {
                this.VideoVisibilityOverride = isVisible;
            }
            else
            {
                this.VideoVisibilityOverride = null;
            }

            var change = this.SetVideoVisibility(isVisible);
            if (change.Value != isVisible)
            {
                this.VideoVisibilityOverride = null;
            }

            return change;
        }

        public Change<bool> SetVideoVisibility(bool isVisible)
        {
            // Unlike text, video visibility has no settings gate before the change.
            var wasVisible = this.Elements.IsActiveContentVisible(this.VideoElementContainer);
            if (wasVisible == isVisible)
            {
                return Change.Create(isVisible, wasVisible);
            }

            if (isVisible)
            {
                this.Elements.SetActiveContentVisible(
                    this.VideoElementContainer,
                    isVisible);
            }
            else
            {
                this.VideoElementContainer.IsVisible = isVisible;
            }

            this.UpdateContainerLayouts();

            // Read again after the layout pass, which enforces the default or override and can
            // undo the request.
            isVisible = this.Elements.IsActiveContentVisible(this.VideoElementContainer);
            return Change.Create(isVisible, wasVisible);
        }

        public bool IsVideoVisible()
        {
            return this.Elements.IsActiveContentVisible(this.VideoElementContainer);
        }

        public async Task<CanvasChange> ClearLinkedMedia()
        {
            // The active element's HideText flag is carried into the ClearLinkedMediaElement, so
            // text visibility survives clearing the linked media.
            var element = this.Elements.GetActiveElement(this.MediaElementContainer) as LinkedMediaElement;
            var wasHideText = element?.HideText ?? false;
            var change = await this.Elements.ReplaceActive(
                this.MediaElementContainer,
                t => new ClearLinkedMediaElement(t, wasHideText, this.CanvasContext));

            this.UpdateContainerLayouts();
            return change;
        }

        public bool CanShowLinkedMedia(IReadOnlyArray<MediaPane> panes, bool reuseActivePaneIfPossible)
        {
            // Designation scenes are treated specially: a canvas that is not the presentation's
            // active canvas refuses linked media while one is showing.
            var isDesignationScene = this.CurrentScene is DesignationAnimation;
            var isActiveCanvas = this.CanvasContext is IPresentationContext presentationContext
                && presentationContext.PresentationContent.ActiveCanvas == this;

            // Don't switch a remote script canvas into a designation. But, allow the active
            // presentation canvas to display anything that's asked.
            if (isDesignationScene && !isActiveCanvas)
            {
                return false;
            }

            // Let's check if all of the panes would be an image.
            var isImageOnly = panes.All(p => p.ActiveMedia is ImageDrawing);

            // If so, let's see if we can keep the existing pane/split/image setup.
            var isClassicSplitScreen = this.MediaContainer?.Panes.IsSplit ?? false;
            // Existing panes count as reusable only when the caller allows reuse and the current
            // media container confirms the new panes fit its pane layout.
            var keepExisting = reuseActivePaneIfPossible
                && (this.MediaContainer?.Panes.CanKeepExistingPanes(panes) ?? false);

            // A designation scene on the active canvas accepts linked media only when every pane
            // is an image.
            if (isDesignationScene && !isImageOnly)
            {
                return false;
            }

            // Outside designation scenes, all three conditions must hold: all panes are images,
            // the current media container is split, and its panes can be kept. For example, one
            // image pane with an unsplit container is refused.
            if (!isDesignationScene)
            {
                // We should be on our split screen classic to use any kind of image logic now.
                if (!isImageOnly || !isClassicSplitScreen || !keepExisting)
                {
                    return false;
                }
            }

            return true;
        }

        public async Task<CanvasChange> ShowLinkedMedia(IReadOnlyArray<MediaPane> panes, bool reuseActivePanesIfPossible)
        {
            var container = this.Canvas?.MediaContainer;

            // Keep the same set of media panes and replace their contents if set, otherwise, make
            // some new media.
            if (!reuseActivePanesIfPossible || container?.Panes.CanKeepExistingPanes(panes) != true)
            {
                // A fresh container at ZIndex -1 is created when reuse is not allowed or the panes
                // are incompatible; otherwise the existing container keeps its panes and only
                // their contents change.
                container = new MediaContainer(this.CanvasContext)
                {
                    ZIndex = -1
                };
            }

            // If we are here, the media container either has the same number and type of panes,
            // and any extra panes can be hidden.
            else if (
                container.SplitScreenMode == SplitScreenMode.SplitHorizontal
                && panes.Count == 1)
            {
                // Reusing a horizontal split for a single pane copies the media layout of another
                // active pane onto the new media, with Side.Top, before the panes are shown.
                var pane = panes[0].ActiveMedia;
                if (pane != null)
                {
                    var other = container.ActivePanes.Except(panes[0].Yield()).FirstOrDefault();
                    if (other != null && pane != null)
                    {
                        other.CopyMediaLayoutTo(pane, Side.Top);
                    }
                }
            }

            // Fills the container's panes with the requested media; the returned change is merged
            // with the element change below.
            var change = await container.Panes.ShowMediaPanes(
                panes);

            var element = this.Elements.GetActiveElement(this.MediaElementContainer) as LinkedMediaElement;
            var isSplitScreen = element?.SplitScreen ?? false;
            var wasHideVideo = element?.HideVideo ?? false;
            var wasHideText = element?.HideText ?? false;
            // Media that was hidden while settings request split screen for dynamic links forces
            // the new linked element into split screen, as does a previously split element.
            var wasHidden = !this.Elements.IsActiveContentVisible(this.MediaElementContainer)
                && this.DesignationSettings.UseSplitScreenForDynamicLinks;
            var isSplit = isSplitScreen || wasHidden;
            // The active media element is replaced with a LinkedMediaElement that carries over the
            // previous element's text and video hide flags.
            var lastChange = await this.Elements.ReplaceActive(
                this.MediaElementContainer,
                t => new LinkedMediaElement(t, container, wasHideText, wasHideVideo, isSplit, this.CanvasContext));

            // Linked media is made visible regardless of its previous state, and the layout pass
            // that follows sizes it.
            this.Elements.SetActiveContentVisible(
                this.MediaElementContainer,
                visible: true);

            this.UpdateContainerLayouts();
            // The pane change and the element change are combined into one CanvasChange.
            change = CanvasChange.Create(new[] { change, lastChange }, true);
            return change;
        }

        // --- Transitions ---

        public Task<CanvasChange> ShowNextScene(bool doNotAutoPlay = false)
        {
            // With no current scene the index is -1 + 1, so the first scene is shown.
            return this.ShowScene(
                (this.CurrentScene?.Index ?? -1) + 1,
                doNotAutoPlay: doNotAutoPlay);
        }

        public async Task<CanvasChange> ShowPreviousSceneOrRestartCurrent(bool doNotAutoPlay = false)
        {
            if (this.CurrentScene is not IMediaAnimation currentScene)
            {
                return CanvasChange.None;
            }

            // Any audio or video drawing below this canvas makes "previous" restart the scene
            // unless playback is still inside its first second.
            var hasAudioOrVideo = this.Children.DescendantMediaDrawings
                .OfType<AudiovisualDrawing>()
                .Any();

            var isFirst = currentScene.Timeline.Position <= System.TimeSpan.FromSeconds(1);

            // Example: at index 3 with video and position 5 s, the scene seeks back to zero; at
            // position 0.5 s, scene 2 is shown instead. Index 0 always restarts.
            if ((hasAudioOrVideo && !isFirst) || currentScene.Index == 0)
            {
                await currentScene.Timeline.Seek(System.TimeSpan.Zero);
                return CanvasChange.None;
            }
            else
            {
                return await this.ShowScene(currentScene.Index - 1, doNotAutoPlay);
            }
        }

        public async Task<CanvasChange> ShowPreviousScene(bool doNotAutoPlay = false)
        {
            if (this.CurrentScene is not IMediaAnimation scene)
            {
                return CanvasChange.None;
            }

            // At index 0 this asks for -1, which GetScene clamps to 0.
            return await this.ShowScene(scene.Index - 1, doNotAutoPlay);
        }

        public Task AutoPlay()
        {
            return this.AutoPlay(null);
        }

        public async Task<CanvasChange> ShowScene(int index, bool doNotAutoPlay = false)
        {
            // GetScene returns null when the index is past the last scene or when no reference or
            // case can be held.
            var scene = await this.GetScene(index);
            if (scene is null)
            {
                return CanvasChange.None;
            }

            // The old playback state is captured before ChangeScene pauses the old timeline, so
            // AutoPlay can carry a running state over.
            var oldState = this.CurrentScene?.Timeline.PlaybackState;
            var change = await this.ChangeScene(scene);

            // The auto-play result replaces the scene change only when it has changes, which
            // happens when it auto-advanced through a very short scene.
            if (!doNotAutoPlay)
            {
                var playback = await this.AutoPlay(oldState);
                if (playback.HasChanges)
                {
                    return playback;
                }
            }

            return change;
        }

        protected async Task<CanvasChange> AutoPlay(IPlaybackState priorState)
        {
            if (this.CurrentScene is not IMediaAnimation scene)
            {
                return CanvasChange.None;
            }

            // With no prior state the scene starts paused unless a rule below picks otherwise.
            var newState = priorState ?? PlaybackState.Paused();

            var hasAudio = this.HasAudiovisualContent();
            var hasDesignation = this.HasDepositionContent();

            // Precedence is audiovisual content, then designation content; each applies its
            // auto-start setting only when the prior state was not running, otherwise the prior
            // state is kept.
            if (hasAudio && priorState?.IsRunning != true)
            {
                newState = this.AutoStartAudiovisuals
                    ? PlaybackState.Playing()
                    : PlaybackState.Paused();
            }
            else if (hasDesignation && priorState?.IsRunning != true)
            {
                newState = this.AutoStartDesignations
                    ? PlaybackState.Playing()
                    : PlaybackState.Paused();
            }
            else if (!hasAudio && !hasDesignation)
            {
                // Scenes with neither kind of content follow AutoStartWaitTimers whatever the
                // prior state.
                newState = this.AutoStartWaitTimers
                    ? PlaybackState.Playing()
                    : PlaybackState.Paused();
            }

            // A scene of at most 100 ms that would run and auto-advances is skipped in favour of
            // the next scene, which recursively gets its own AutoPlay.
            if (scene.Timeline.CueRange.Duration <= System.TimeSpan.FromMilliseconds(100) &&
                newState.IsRunning &&
                scene.IsAutoAdvance)
            {
                return await this.ShowNextScene();
            }

            await scene.Timeline.SetPlaybackState(newState);
            return CanvasChange.None;
        }

        public override void CopyTo(
            CanvasDrawing destination,
            bool doNotIncludeChildren = false,
            bool doNotCopyMedia = false,
            bool copyPlatformInstanceReference = false,
            bool deepCopy = false)
        {
            // The base copy always excludes children; the element containers are copied below
            // instead.
            base.CopyTo(
                destination,
                doNotIncludeChildren: true,
                doNotCopyMedia: doNotCopyMedia,
                copyPlatformInstanceReference: copyPlatformInstanceReference,
                deepCopy: deepCopy);

            if (destination is ScriptCanvas scriptCanvas)
            {
                scriptCanvas.AutoStartWaitTimers = this.AutoStartWaitTimers;
                scriptCanvas.AutoStartAudiovisuals = this.AutoStartAudiovisuals;
                scriptCanvas.AutoStartDesignations = this.AutoStartDesignations;
                // Assigning CurrentScene through the private setter subscribes the destination's
                // handlers to the same scene object.
                scriptCanvas.CurrentScene = this.CurrentScene;
                // The timeline container is not copied along with the media, video and text
                // containers.
                if (!doNotIncludeChildren)
                {
                    this.MediaElementContainer.CopyTo(scriptCanvas.MediaElementContainer, deepCopy);
                    this.VideoElementContainer.CopyTo(scriptCanvas.VideoElementContainer, deepCopy);
                    this.TextElementContainer.CopyTo(scriptCanvas.TextElementContainer, deepCopy);
                }
            }
        }

        public override CanvasDrawing CloneEmpty()
        {
            // The empty clone shares the script, canvas context and settings but has no scene
            // loaded.
            return new ScriptCanvas(this.Script, this.CanvasContext, this.DesignationSettings);
        }

        protected override DrawingChildList CreateChildList()
        {
            return new DrawingChildList(this);
        }

        protected async Task<CanvasChange> ChangeScene(MediaAnimation scene)
        {
            // The stopwatch only feeds the debug log lines.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var held = default(IDisposable);
            var caseContext = default(ICaseContext);
            var timelineScene = default(TimelineScene);

            // Runs in the background after a 250 ms delay, and selects the scene in the first
            // descendant TimelineDrawing only if this scene is still current; timelineScene is
            // captured and assigned before the task starts.
            async Task ScrollDescendantTimelineAsync()
            {
                await Task.Delay(250);

                if (this.CurrentScene == scene)
                {
                    this.FindDescendants<TimelineDrawing>().FirstOrDefault()?.SetSceneSelected(timelineScene.DatabaseId);
                }
            }

            try
            {
                // Loading requires both a held reference and a case context; the outer finally
                // releases both.
                if (scene != null && !this.TryHoldReferenceIfAny(out held))
                {
                    Log.Info($"Scene not loaded: {scene.Record.GetLabel()} (no refs)", LogAspect.Presentation_Scene_Playback);
                    return CanvasChange.None;
                }

                if (scene != null && !this.CanvasContext.Case.TryHold(out caseContext))
                {
                    Log.Info($"Scene not loaded: {scene.Record.GetLabel()} (no case)", LogAspect.Presentation_Scene_Playback);
                    return CanvasChange.None;
                }

                var oldScene = default(IMediaAnimation);
                var oldTimeline = default(ITimeline);
                var cancelToken = default(CancellationToken);

                try
                {
                    // The duplicate check, cancellation of the previous change and setting
                    // PendingScene happen under SyncLock, so concurrent calls see a consistent
                    // current and pending scene.
                    using (TimedLocker.Lock(this.SyncLock))
                    {
                        oldScene = this.CurrentScene;
                        oldTimeline = oldScene?.Timeline;

                        // A request for the scene already current, or already pending, returns
                        // without changes, which prevents double loads from repeated commands.
                        if (scene == oldScene || (scene != null && scene == this.PendingScene))
                        {
                            Log.Info($"Scene not loaded: '{scene?.Record.GetLabel()}' (already current or pending)", LogAspect.Presentation_Scene_Playback);
                            return CanvasChange.None;
                        }

                        try
                        {
                            // Cancelling the previous token makes any older ChangeScene still in
                            // progress bail out at its cancellation checks.
                            this._sceneChangeCancellationTokenSource?.Cancel();
                            this._sceneChangeCancellationTokenSource?.Dispose();
                        }
                        catch(ObjectDisposedException)
                        {
                        }

                        this._sceneChangeCancellationTokenSource = null;

                        if (scene == null)
                        {
                            Log.Info($"Scene not loaded. (none)", LogAspect.Presentation_Scene_Playback);
                            return CanvasChange.None;
                        }

                        // Each new scene gets its own token, which later checks compare against.
                        var cancelSource = new CancellationTokenSource();
                        cancelToken = cancelSource.Token;
                        this._sceneChangeCancellationTokenSource = cancelSource;
                        this.PendingScene = scene;
                    }
                }
                finally
                {
                    // For a null request, this finally runs after the early return: the old
                    // timeline is paused, the old scene unloaded, and current and pending cleared.
                    // CleanUp relies on this.
                    if (scene is null)
                    {
                        if (oldTimeline is not null)
                        {
                            await oldTimeline.Pause();
                        }

                        if (oldScene is not null)
                        {
                            await oldScene.Unload();
                        }

                        this.CurrentScene = null;
                        this.PendingScene = null;
                    }
                }

                // The old scene is paused before the new one loads.
                if (oldTimeline is not null)
                {
                    await oldTimeline.Pause();
                }

                // Captures the previous index, position, text visibility, layouts and media
                // element so the returned CanvasChange can describe the transition.
                var oldSceneIndex = oldScene?.Index ?? -1;
                var oldScenePosition = oldScene?.SceneTimeline.Position ?? System.TimeSpan.Zero;
                var oldIsTextVisible = this.TextElementContainer.IsVisible;
                var oldTextLayout = this.TextLayout.ToDataObject();
                var oldMediaLayout = this.MediaLayout.ToDataObject();
                var oldVideoLayout = this.VideoLayout.ToDataObject();
                var oldMediaElement = this.Elements.GetActiveElement(this.MediaElementContainer);

                // Until the new scene's timeline is ready, SceneTimeline points at a fresh
                // clockless timeline carrying the old timeline's total range and position.
                this.SceneTimeline = new Timeline(hasOwnClock: false, oldTimeline?.TotalRange, oldTimeline?.Position);

                var preservedTimeline = default(OffsetTimeline);

                System.GC.Collect();

                // Element notifications are suspended without propagation while the scene swaps.
                using (this.Elements.BeginNotifySuspensionScope(propagate: false))
                {
                    Log.DebugOut($"ChangeScene: [p={this.PendingScene?.Index}, c={this.CurrentScene?.Index}] Load {scene} @ {stopwatch.ElapsedMilliseconds}/{stopwatch.GetHashCode():X}");

                    if (scene.IsLoaded)
                    {
                        Log.DebugOut($"ChangeScene: [p={this.PendingScene?.Index}, c={this.CurrentScene?.Index}] was-Loaded {scene} @ {stopwatch.ElapsedMilliseconds}/{stopwatch.GetHashCode():X}");
                    }

                    // A scene is flagged as auto-advanced-to when the old timeline's previous
                    // state was running; the flag is OR'ed, so it is never cleared here.
                    scene.DidAutoAdvanceTo |= (oldTimeline?.PreviousPlaybackState.IsRunning ?? false);
                    await scene.Load(caseContext, cancelToken);

                    // Non-designation scenes drop any linked media element.
                    if (scene is not DesignationAnimation)
                    {
                        await this.Elements.Remove(this.MediaElementContainer, e => e is LinkedMediaElement);
                    }

                    // The first of three cancellation checks: after load, after the swap, and
                    // after the layout pass. Each returns None, leaving whatever state the newer
                    // request sets.
                    if (cancelToken.IsCancellationRequested)
                    {
                        Log.Info($"Scene not loaded: '{scene?.Record.GetLabel()}' (cancelled [1])", LogAspect.Presentation_Scene_Playback);
                        return CanvasChange.None;
                    }

                    preservedTimeline = scene.SceneTimeline;

                    // The old scene is unloaded only after the new one has loaded, so a failed or
                    // slow load keeps the old scene's resources until then.
                    if (oldScene is not null)
                    {
                        await oldScene.Unload();
                    }

                    this.PendingScene = null;

                    // The scene's timeline, SceneTimeline and CurrentScene are set inside one
                    // suspension scope, so observers see them change together.
                    using (this.BeginNotifySuspensionScope(false))
                    {
                        scene.Timeline = preservedTimeline;
                        this.SceneTimeline = preservedTimeline;
                        this.CurrentScene = scene;
                    }

                    if (cancelToken.IsCancellationRequested)
                    {
                        Log.Info($"Scene not loaded: '{scene?.Record.GetLabel()}' (cancelled [2])", LogAspect.Presentation_Scene_Playback);
                        return CanvasChange.None;
                    }

                    // The script timeline seeks to where this scene begins in the summed script
                    // range.
                    await this.ScriptTimeline.Seek(scene.Range.Begin);
                }

                // The element list moves to the scene start; the layout pass then reflects the new
                // active elements.
                this.Elements.SetPosition(scene.Range.Begin);
                this.UpdateContainerLayouts();

                if (cancelToken.IsCancellationRequested)
                {
                    Log.Info($"Scene not loaded: '{scene?.Record.GetLabel()}' (cancelled [3])", LogAspect.Presentation_Scene_Playback);
                    return CanvasChange.None;
                }

                this.IsVisible = true;

                // The new scene is left paused; ShowScene's AutoPlay or OnSceneEnded choose
                // whether it plays.
                await preservedTimeline.Pause();
                Log.Info($"Scene loaded: '{scene?.Record.GetLabel()}'", LogAspect.Presentation_Scene_Playback);

                // With prefetching on, the following scene starts loading in the background.
                if (this.DesignationSettings.PrefetchDesignationMedia)
                {
                    await this.PreloadScene(scene.Index + 1, caseContext);
                }

                timelineScene = scene?.Record as TimelineScene;
                if (timelineScene != null)
                {
                    Task.Run(ScrollDescendantTimelineAsync)
                        .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                }

                // Loading the first scene, when there was no previous index, reports no change.
                if (oldSceneIndex < 0)
                {
                    return CanvasChange.None;
                }

                var newMediaElement = this.Elements.GetActiveElement(this.MediaElementContainer);
                var change = CanvasChange.Create(
                    this,
                    oldSceneIndex,
                    oldScenePosition,
                    newMediaElement,
                    oldMediaElement,
                    oldIsTextVisible,
                    oldMediaLayout,
                    oldVideoLayout,
                    oldTextLayout);

                return change;
            }
            catch (OperationCanceledException)
            {
                return CanvasChange.None;
            }
            finally
            {
                // Releases the reference and case context taken at the start on every exit path.
                stopwatch.Stop();
                held?.Dispose();
                caseContext?.Dispose();
            }
        }

        private async Task<MediaAnimation> GetScene(int index, bool doNotCheckPreloaded = false)
        {
            // The held reference is disposed when the method returns; without one no scene is
            // produced.
            var isHeld = this.TryHoldReferenceIfAny(out var held);
            using var _ = held;
            if (!isHeld)
            {
                return null;
            }

            var scenes = this.Script.Children.ToReadOnly<ISceneRecord>();

            if (!this.CanvasContext.Case.TryHold(out var service))
            {
                return null;
            }

            using (service)
            {
                // Scene records are reloaded from the repository when none are present or after
                // invalidation, followed by the media attachments of those records.
                if (scenes.Count is 0 ||
                    this.IsScenesInvalidated)
                {
                    using (var repo = await service.Repository.OpenRead())
                    {
                        await repo.LoadChildren(this.Script.AsReadOnlyArrayOf<IScriptRecord>());
                        scenes = this.Script.Children.ToReadOnly<ISceneRecord>();
                        var media = scenes.Select(r => r.Attachment).OfType<IL1Media>().ToReadOnly();
                        await repo.LoadChildren(media);
                    }

                    if (this.TimelineDrawing is not null)
                    {
                        this.UpdateTimelineScriptVisibleRange();
                        this.TimelineDrawing.Entries.SetItems(this.BuildTimelineEntries());
                    }

                    this.IsScenesInvalidated = false;
                }
            }

            // An index past the last scene yields null; negative indexes are clamped to 0.
            if (index >= scenes.Count)
            {
                return null;
            }

            index = index.Constrain(0, scenes.Count - 1);
            var currentStart = System.TimeSpan.Zero;
            var i = 0;
            var newScene = default(MediaAnimation);

            foreach (var r in scenes)
            {
                // Each scene occupies at least 0.25 s of script time, however short its record.
                var minDuration = System.TimeSpan.FromSeconds(0.25);
                var duration = r.Duration.Constrain(minDuration, System.TimeSpan.MaxValue);

                if (i == index)
                {
                    if (!doNotCheckPreloaded)
                    {
                        var prefetch = default(MediaAnimation);
                        using (TimedLocker.Lock(this.SyncLock))
                        {
                            // PreloadedScene is emptied whether or not it matches, so a stale
                            // prefetch is unloaded instead of lingering.
                            prefetch = this.PreloadedScene;
                            this.PreloadedScene = null;
                        }

                        if (prefetch != null && prefetch.Index == index)
                        {
                            newScene = prefetch;
                        }
                        else if (prefetch != null)
                        {
                            await prefetch.Unload();
                        }

                        using (TimedLocker.Lock(this.SyncLock))
                        {
                            // PreloadingScene is only read, not cleared; a matching in-progress
                            // preload is returned, and its task still moves it to PreloadedScene
                            // later.
                            prefetch = this.PreloadingScene;
                        }

                        if (prefetch != null && prefetch.Index == index)
                        {
                            newScene = prefetch;
                        }
                    }

                    if (newScene == null)
                    {
                        var range = new TimeRange(currentStart, currentStart + duration);

                        // Records with a Designation attachment become DesignationAnimation, other
                        // media records become MediaAnimation, and any other record type throws.
                        newScene = r switch
                        {
                            ISceneRecord { Attachment: Designation designation } => new DesignationAnimation(r, designation, range, index, this),
                            IMediaRecord mediaRecord => new MediaAnimation(mediaRecord, range, index, this),
                            _ => throw new ArgumentException("Unknown scene record type.")
                        };
                    }
                }

                currentStart += duration;
                ++i;
            }

            // Ranges accumulate over all scenes. Example: durations 2 s, 0.1 s and 5 s become [0,
            // 2), [2, 2.25) and [2.25, 7.25), and the script cue range ends at 7.25 s.
            this.ScriptTimelineInternal.SetOffset(System.TimeSpan.Zero, currentStart);
            this.ScriptTimelineInternal.CueRange = new TimeRange(System.TimeSpan.Zero, currentStart);

            return newScene;
        }

        protected async Task PreloadScene(int index, ICaseContext caseContext)
        {
            // doNotCheckPreloaded yields a fresh animation, so the prefetch fields are not
            // consumed.
            var prefetch = await this.GetScene(index, doNotCheckPreloaded: true);
            if (prefetch is null)
            {
                return;
            }

            var delay = this.DesignationSettings.PrefetchDelay;
            // The local function captures pt as a variable, so the token assigned under the lock
            // below is the one the task sees.
            var pt = CancellationToken.None;
            var us = default(CancellationTokenSource);

            async Task PerformPreloadAsync()
            {
                try
                {
                    pt.ThrowIfCancellationRequested();
                    await Task.Delay(delay);

                    // The preload is abandoned when its index has meanwhile become pending or
                    // current, because ChangeScene is already loading that scene.
                    if (index == this.PendingScene?.Index ||
                        index == this.CurrentScene?.Index)
                    {
                        return;
                    }

                    pt.ThrowIfCancellationRequested();

                    // The flag is OR'ed when the current scene auto-advances.
                    prefetch.DidAutoAdvanceTo |= this.CurrentScene?.IsAutoAdvance ?? false;
                    await prefetch.Load(caseContext, pt);

                    pt.ThrowIfCancellationRequested();

                    MediaAnimation oldPrefetch = null;

                    // The same index check is repeated under SyncLock before publishing, because a
                    // scene change may have started during the load.
                    using (TimedLocker.Lock(this.SyncLock))
                    {
                        if (index == this.PendingScene?.Index ||
                            index == this.CurrentScene?.Index)
                        {
                            return;
                        }

                        Log.DebugOut($"ChangeScene: [r={index}. p={this.PendingScene?.Index}, c={this.CurrentScene?.Index}] Preload {prefetch}");

                        pt.ThrowIfCancellationRequested();

                        // A previously preloaded scene is replaced and unloaded outside the lock.
                        oldPrefetch = this.PreloadedScene;
                        this.PreloadedScene = prefetch;

                        if (this.PreloadingScene == prefetch)
                        {
                            this.PreloadingScene = null;
                        }
                    }

                    if (oldPrefetch != null)
                    {
                        await oldPrefetch.Unload();
                    }
                }
                catch (System.Exception ex)
                {
                    // On cancellation or failure the prefetch is unloaded and PreloadingScene is
                    // cleared if it still points at it; only non-cancellation errors are logged.
                    prefetch?.Unload();

                    using (TimedLocker.Lock(this.SyncLock))
                    {
                        if (this.PreloadingScene == prefetch)
                        {
                            this.PreloadingScene = null;
                        }
                    }

                    if (ex is not OperationCanceledException)
                    {
                        Log.Warning("Failed to pre-load media.", LogAspect.Media_Lifecycle, ex.ToString());
                    }
                }
            }

            // Cancelling the previous preload and publishing the new token and PreloadingScene
            // happen together under SyncLock.
            using (TimedLocker.Lock(this.SyncLock))
            {
                try
                {
                    this._scenePreloadCancellationTokenSource?.Cancel();
                    this._scenePreloadCancellationTokenSource?.Dispose();
                }
                catch (ObjectDisposedException)
                {
                }

                us = new CancellationTokenSource();
                this._scenePreloadCancellationTokenSource = us;
                pt = us.Token;

                this.PreloadingScene = prefetch;
            }

            // The delayed load runs in the background; faults are routed to the
            // background-operation log.
            Task.Run(PerformPreloadAsync)
                .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        public void InvalidateScenes()
        {
            // The media provider cache is cleared along with marking the scenes for reload on the
            // next GetScene.
            this.CanvasContext.MediaProvider.ClearCache();
            this.IsScenesInvalidated = true;
        }

        // --- Event Handlers ---

        protected override void OnFirstReferenceAdded(CancellationToken token)
        {
            base.OnFirstReferenceAdded(token);

            // Script change handlers are attached only when a case context can be held;
            // OnLastReferenceRemoved uses the stored context to decide whether to detach them.
            if (this.CanvasContext.Case.TryHold(out var service))
            {
                this.Script.Changed += this.HandleScriptChanged;
                this.Script.ChildCollectionChanged += this.HandleScriptChanged;
                this.CaseContext = service;
            }

            // Presentation setting changes also invalidate scenes.
            this.DesignationSettings.PresentationSettingsChanged += this.DesignationSettings_PresentationSettingsChanged;
        }

        protected override void OnLastReferenceRemoved()
        {
            if (this.CaseContext is ICaseContext service)
            {
                this.Script.Changed -= this.HandleScriptChanged;
                this.Script.ChildCollectionChanged -= this.HandleScriptChanged;
                service.Dispose();
                this.CaseContext = null;
            }

            this.DesignationSettings.PresentationSettingsChanged -= this.DesignationSettings_PresentationSettingsChanged;

            base.OnLastReferenceRemoved();

            // Cleanup runs asynchronously after the base release; faults are routed to the log.
            this.CleanUp()
                .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        private async Task CleanUp()
        {
            // ChangeScene(null) pauses and unloads the current scene and clears current and
            // pending.
            await this.ChangeScene(null);

            MediaAnimation preloaded = null;
            MediaAnimation preloading;

            // Both prefetch slots and both token sources are cleared together under SyncLock
            // before the scenes are unloaded outside it.
            using (TimedLocker.Lock(this.SyncLock))
            {
                preloaded = this.PreloadedScene;
                preloading = this.PreloadingScene;
                this.PreloadedScene = null;
                this.PreloadingScene = null;

                try
                {
                    this._sceneChangeCancellationTokenSource?.Cancel();
                    this._sceneChangeCancellationTokenSource?.Dispose();
                    this._scenePreloadCancellationTokenSource?.Cancel();
                    this._scenePreloadCancellationTokenSource?.Dispose();
                    this._sceneChangeCancellationTokenSource = null;
                    this._scenePreloadCancellationTokenSource = null;
                }
                catch (ObjectDisposedException)
                {
                }
            }

            if (preloaded != null)
            {
                await preloaded.Unload();
            }

            if (preloading != null)
            {
                await preloading.Unload();
            }

            // All element state is cleared last, after every scene has been unloaded.
            await this.Elements.Clear();
            this.MediaElementContainer.Clear();
            this.VideoElementContainer.Clear();
            this.TextElementContainer.Clear();
        }

        protected async Task OnSceneEnded(MediaAnimation scene)
        {
            // The ended scene is paused before anything else, even when no reference can be held.
            await scene.Timeline.Pause();

            Log.Info($"Scene ended (AA={scene.IsAutoAdvance}): {scene.Record.GetLabel()}", LogAspect.Presentation_Scene_Playback);

            var isHeld = this.TryHoldReferenceIfAny(out var held);
            using var _ = held;
            if (!isHeld)
            {
                return;
            }

            // The last scene is the one at index ChildCount - 1.
            var isAtEnd = scene.Index == this.Script.ChildCount - 1;

            if (!isAtEnd && scene.IsAutoAdvance)
            {
                var next = await this.GetScene(scene.Index + 1);
                if(next is not null)
                {
                    // The next scene keeps the previous playback state when it was running;
                    // otherwise it is forced to play.
                    var state = scene.Timeline.PreviousPlaybackState;
                    if (!state.IsRunning)
                    {
                        state = PlaybackState.Playing();
                    }

                    // ChangeScene leaves the next scene paused, so the state is applied
                    // afterwards.
                    await this.ChangeScene(next);
                    await next.Timeline.SetPlaybackState(state);
                }
            }

            Log.Info("Script ended: " + ((IMediaRecord)this.Script).GetLabel(), LogAspect.Presentation_Scene_Playback);

            // At the end of a presented designation script, the canvas is hidden when settings ask
            // for a blank screen.
            if (isAtEnd)
            {
                // Script ended

                if (this.CanvasContext is IPresentationContext presentation &&
                    presentation.IsPresenting &&
                    this.Script is DesignationScript &&
                    this.DesignationSettings.BlankScreenWhenPresentedDesignationCompletes)
                {
                    this.IsVisible = false;
                }
            }
        }

        private void HandleSceneTimelinePositionChanged(object sender, ValueChangeEventArgs<System.TimeSpan> e)
        {
            // Scene-relative positions map onto the script timeline by adding the scene's begin.
            // Example: a scene beginning at 12 s reporting 3 s seeks the script to 15 s.
            var position = ((MediaAnimation)sender).Range.Begin + e.Value;
            this.ScriptTimeline.Seek(position)
                .HandleFaulted(LogAspect.Tasks_BackgroundOperation);

            // Layouts are recomputed only when the element list reports that the active elements
            // changed.
            if (this.Elements.SetPosition(position))
            {
                this.UpdateContainerLayouts();
            }
        }

        private void HandleSceneEnded(object sender, EventArgs e)
        {
            this.OnSceneEnded((MediaAnimation)sender)
                .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        private void HandleScriptChanged(object sender, EventArgs e)
        {
            this.InvalidateScenes();
        }

        private void DesignationSettings_PresentationSettingsChanged(object sender, EventArgs e)
        {
            this.InvalidateScenes();
        }

        private void HandleContainerChanged(object sender, EventArgs e)
        {
            this.UpdateContainerLayouts();
        }

        private void UpdateTimelineScriptVisibleRange()
        {
            if (this.Script is not TimelineScript rootScene)
            {
                return;
            }

            var dateRange = rootScene.GetDateRange();

            // When there's only one timeline scene, it will tend to center it on the screen. That's
            // a bit of an awkward presentation, so we will cheat by making the visible range more or
            // less than the duration of that scene.
            if (!dateRange.IsValid)
            {
                // Without a valid date range, the visible range spans 12 hours on either side of
                // the current local time.
                var preRange = System.TimeSpan.FromHours(12);
                var now = System.DateTime.Now;
                dateRange = new DateTimeRange(
                    now - preRange,
                    now + preRange);
            }
            else if (dateRange.IsEmpty)
            {
                // An empty range (a single instant) is widened by 12 hours on each side.
                var overRange = System.TimeSpan.FromHours(12);
                dateRange = new DateTimeRange(
                    dateRange.Begin - overRange,
                    dateRange.End + overRange);
            }

            // Padding ratios depend on how many child scenes have valid date ranges: none for zero
            // or one, 30% before and 50% after for two, and 10% before and 30% after for more.
            var rangedScenes = rootScene.Children.Count(s => s?.GetDateRange().IsValid ?? false);
            var preOffsetRatio = 0.0;
            var postOffsetRatio = 0.0;

            if (rangedScenes > 1)
            {
                if (rangedScenes == 2)
                {
                    preOffsetRatio = 0.30;
                    postOffsetRatio = 0.50;
                }
                else
                {
                    preOffsetRatio = 0.10;
                    postOffsetRatio = 0.30;
                }
            }

            // Example: two ranged scenes over 10 days pad the range by 3 days before and 5 days
            // after.
            var durationSeconds = dateRange.Duration.TotalSeconds;
            var preOffset = System.TimeSpan.FromSeconds(durationSeconds * preOffsetRatio);
            var postOffset = System.TimeSpan.FromSeconds(durationSeconds * postOffsetRatio);

            var pad = new DateTimeRange(
                dateRange.Begin - preOffset,
                dateRange.End + postOffset);

            this.TimelineDrawing.SetVisibleRange(pad);
        }

        private IReadOnlyArray<ITimelineSceneInfo> BuildTimelineEntries()
        {
            // Entries come from the script's TimelineScene children in child order.
            var entries = new List<ITimelineSceneInfo>();
            foreach (var scene in this.Script.Children.OfType<TimelineScene>())
            {
                var info = scene.GetTimelineInfo();
                entries.Add(info);
            }

            return entries.AsReadOnlyArray();
        }

        private void UpdateTimelineLayout()
        {
        }

        private void UpdateContainerLayouts()
        {
            // The current bounds are the starting values; any extent that no branch below
            // reassigns keeps its previous value.
            var videoExtent = this.VideoLayout.Range.NormalizedBounds;
            var textExtent = this.TextLayout.Range.NormalizedBounds;
            var mediaExtent = this.MediaLayout.Range.NormalizedBounds;
            var timelineExtent = this.TimelineLayout.Range.NormalizedBounds;

            var isMedia = this.Elements.IsActiveContentVisible(this.MediaElementContainer);
            var isText = this.Elements.IsActiveContentVisible(this.TextElementContainer);
            var isVideo = this.Elements.IsActiveContentVisible(this.VideoElementContainer);
            var isTimeline = this.Elements.IsActiveContentVisible(this.TimelineElementContainer);

            var settings = this.DesignationSettings;
            var isDesignationScene = this.CurrentScene is DesignationAnimation;
            var linkElement = this.Elements.GetActiveElement(this.MediaElementContainer) as LinkedMediaElement;
            var textElement = this.Elements.GetActiveElement(this.TextElementContainer);
            // The default text visibility can be replaced by TextVisibilityOverride only in
            // designation scenes.
            var textHidden = !this.GetDefaultTextVisibility();
            if (isDesignationScene && this.TextVisibilityOverride is not null)
            {
                textHidden = this.TextVisibilityOverride == false;
            }

            var videoHidden = !this.GetDefaultVideoVisibility();
            // Split screen comes from the linked element, and a SplitScreenOverride applies only
            // while a linked element is active.
            var isSplitScreen = linkElement?.SplitScreen ?? false;
            if (linkElement is not null && this.SplitScreenOverride is not null)
            {
                isSplitScreen = this.SplitScreenOverride.Value;
            }

            if (isDesignationScene && this.VideoVisibilityOverride is not null)
            {
                videoHidden = this.VideoVisibilityOverride == false;
            }

            // Video visibility is forced into line with the effective hidden state, in both
            // directions.
            if (isVideo && videoHidden)
            {
                isVideo = false;
                this.Elements.SetActiveContentVisible(this.VideoElementContainer, visible: false);
            }
            else if (!isVideo && !videoHidden)
            {
                isVideo = true;
                this.Elements.SetActiveContentVisible(this.VideoElementContainer, visible: true);
            }

            // With scrolling text enabled, text is forced into line with textHidden; with it
            // disabled, text is turned off unconditionally.
            if (settings.ScrollingTextSettings.IsVisible)
            {
                if (isText && textHidden)
                {
                    isText = false;
                    this.Elements.SetActiveContentVisible(this.TextElementContainer, visible: false);
                }
                else if (!isText && !textHidden)
                {
                    this.TextElementContainer.IsVisible = true;
                    this.Elements.SetActiveContentVisible(this.TextElementContainer, visible: true);
                    isText = true;
                }
            }
            else
            {
                isText = false;
                this.TextElementContainer.IsVisible = false;
            }

            // Layout assignments happen inside a notification suspension scope, so the four
            // layouts update as a group.
            using (this.BeginNotifySuspensionScope())
            {
                var timelineToVideoRatio = 0f;
                if (isTimeline)
                {
                    // With a timeline, it takes a band of 0.29 at the bottom, giving an extent
                    // with top 0.71 and height 0.29.
                    timelineToVideoRatio = 0.29f;
                    timelineExtent = new Extent(
                        0,
                        1 - timelineToVideoRatio,
                        1,
                        timelineToVideoRatio);
                }

                if (isText)
                {
                    var textMetrics =
                        (textElement?.Content as ScrollingTextDrawing)?
                        .GetLineMetrics(this.CanvasContext);

                    // Without line metrics from the active scrolling text drawing, the method
                    // returns here and leaves all four layouts at their previous bounds.
                    if (textMetrics is null)
                    {
                        return;
                    }

                    // Example: a natural line height of 40 px with 3 lines at 1.5 spacing gives
                    // 180 px; on a 1080 px canvas that is 0.1667, so with the timeline the text
                    // top is 1 - 0.29 - 0.1667 = 0.5433.
                    var lineCountFactor = settings.ScrollingTextSettings.LineCount *
                        settings.ScrollingTextSettings.LineSpacing;
                    var textRegionHeight = (textMetrics.NaturalLineHeight * lineCountFactor) / this.CanvasContext.Size.Height;
                    // The text height is capped just below the full canvas height.
                    textRegionHeight = System.Math.Min(textRegionHeight, 0.9978f);

                    textExtent = new Extent(
                        0,
                        1 - timelineToVideoRatio - textRegionHeight,
                        1,
                        textRegionHeight);
                }

                if (isVideo)
                {
                    // Without text, the region above the timeline band ends at 1 -
                    // timelineToVideoRatio.
                    var offsetFromTop = isText ? textExtent.Top : 1 - timelineToVideoRatio;
                    if (isMedia)
                    {
                        if (videoHidden)
                        {
                            isVideo = false;
                        }
                        else
                        {
                            // With media present, video is sized by the VideoSize preset and
                            // placed by the VideoPosition preset.
                            var videoScaleFactor = settings.VideoSize.ToScaleFactor();
                            var videoOffset = settings.VideoPosition.ToNormalizedOffset(settings.VideoSize);

                            // When text is shown, middle and bottom video positions are shifted up
                            // by half, or all, of the text height, so the video sits within the
                            // region above the text.
                            if (isText)
                            {
                                // For media on top, the padded (non-mask) region of the element is
                                // used for layout calculation. So, we can come up with meaningful
                                // offsets by centering within the unpadded media region.
                                if(settings.VideoPosition.IsMiddle())
                                {
                                    videoOffset = new Vector(
                                        videoOffset.X,
                                        videoOffset.Y - ((1 - textExtent.Top) / 2));
                                }

                                if(settings.VideoPosition.IsBottom())
                                {
                                    videoOffset = new Vector(
                                        videoOffset.X,
                                        videoOffset.Y - (1 - textExtent.Top));
                                }
                            }

                            videoExtent = new Extent(
                                videoOffset.X,
                                videoOffset.Y,
                                videoScaleFactor,
                                videoScaleFactor);
                        }
                    }
                    else
                    {
                        // Without media, video takes the region above the text or timeline instead
                        // of a preset size.
                        videoExtent = new Extent(0, 0, 1 - timelineToVideoRatio, offsetFromTop);
                    }
                }

                if (isMedia)
                {
                    var offsetFromTop = isText ? textExtent.Top : 1 - timelineToVideoRatio;

                    // In split screen, media fills the side opposite the video: left of the
                    // video's left edge, or right of its right edge; other video positions leave
                    // mediaExtent unchanged.
                    if (isVideo && isSplitScreen)
                    {
                        if (settings.VideoPosition.IsRight())
                        {
                            mediaExtent = new Extent(0, 0, videoExtent.Left, offsetFromTop);
                        }
                        else if (settings.VideoPosition.IsLeft())
                        {
                            mediaExtent = new Extent(videoExtent.Right, 0, 1 - videoExtent.Right, offsetFromTop);
                        }
                    }
                    else
                    {
                        // Otherwise media fills the full width above the text or timeline.
                        mediaExtent = new Extent(0, 0, 1, offsetFromTop);
                    }
                }

                this.TimelineLayout.Range.NormalizedBounds = timelineExtent;
                this.VideoLayout.Range.NormalizedBounds = videoExtent;
                this.TextLayout.Range.NormalizedBounds = textExtent;
                this.MediaLayout.Range.NormalizedBounds = mediaExtent;

                this.UpdateTimelineLayout();
            }
        }

        private bool GetDefaultTextVisibility()
        {
            // Disabled scrolling text is never visible by default.
            if (!this.DesignationSettings.ScrollingTextSettings.IsVisible)
            {
                return false;
            }

            var isDesignationScene = this.CurrentScene is DesignationAnimation;
            var linkElement = this.Elements.GetActiveElement(this.MediaElementContainer) as LinkedMediaElement;
            var mediaElement = this.Elements.GetActiveElement(this.VideoElementContainer) as MediaElement;
            var hasLink = linkElement != null;
            var hasMedia = mediaElement != null;
            // Outside designation scenes text is hidden by default; inside them it follows the
            // active video element's HideText flag.
            var hideText = !isDesignationScene || (mediaElement?.HideText ?? false);

            // When both elements are active and the media began at or before the link, the link's
            // HideText flag decides instead.
            if (hasLink && hasMedia && !hideText && mediaElement.Begin <= linkElement.Begin)
            {
                hideText = linkElement.HideText;
            }

            return !hideText;
        }

        private bool GetDefaultVideoVisibility()
        {
            var settings = this.DesignationSettings;
            var linkElement = this.Elements.GetActiveElement(this.MediaElementContainer) as LinkedMediaElement;
            var isDesignationScene = this.CurrentScene is DesignationAnimation;
            // An active link that is not unlinked counts as invisible when settings set the video
            // size to Invisible.
            var isInvisibleLink = linkElement is LinkElement link
                && !link.Unlink
                && settings.VideoSize == VideoSizePreset.Invisible;
            var mediaElement = this.Elements.GetActiveElement(this.VideoElementContainer) as MediaElement;
            var hideVideo = mediaElement != null && mediaElement.HideVideo;

            // Default video is shown only in a designation scene with an active MediaElement, when
            // the link neither hides video nor is invisible; the media's own HideVideo flag then
            // decides. Every other case hides it.
            if (isDesignationScene && this.Elements.GetActiveElement(this.VideoElementContainer) is MediaElement)
            {
                if (linkElement?.HideVideo != true && !isInvisibleLink)
                {
                    return !hideVideo;
                }
            }

            return false;
        }

        private class MediaElementContainerInternal : ElementContainer
        {
            public MediaElementContainerInternal(ScriptCanvas owner)
                : base(owner.CanvasContext)
            {
                this.Owner = owner;
                // Reads Children once during construction; the discard keeps only the effect of
                // obtaining the child list.
                _ = this.Children;
            }

            public ScriptCanvas Owner { get; }

            public new MediaElementContainerChildList Children =>
                (MediaElementContainerChildList)base.Children;

            protected override DrawingChildList CreateChildList()
            {
                return new MediaElementContainerChildList(this);
            }

            public class MediaElementContainerChildList : DrawingChildList
            {
                public MediaElementContainerChildList(MediaElementContainerInternal owner)
                    : base(owner)
                {
                    // Each new child list starts with one MediaContainer.
                    this.Add(new MediaContainer(this.Owner.CanvasContext));
                }

                public MediaContainer MediaContainer => this.OfType<MediaContainer>().LastOrDefault();

                public new MediaElementContainerInternal Owner => (MediaElementContainerInternal)base.Owner;

                /// <summary>
                /// Before a change is applied, a MediaContainer is re-added if the pending items
                /// have none, and the owning canvas raises its active pane change.
                /// </summary>
                protected sealed override void OnBeginChangingOverride(ICollectionBuilder<CanvasDrawing> items)
                {
                    base.OnBeginChangingOverride(items);

                    if (items.OfType<MediaContainer>().FirstOrDefault() == null)
                    {
                        items.Add(new MediaContainer(this.Owner.CanvasContext));
                    }

                    this.Owner.Owner.RaiseActivePaneChanged();
                }
            }
        }
    }
}
