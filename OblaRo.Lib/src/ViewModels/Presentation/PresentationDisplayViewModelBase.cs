/*
 * View model for a presentation window on one physical display. Content, canvas, renderer and undo
 * history come from the shared presentation context. Selection combined with the context's mode
 * decides whether the display is presenting or on air. SetPresentationMode then shows the window,
 * throttled and guarded against concurrent shows, or closes it. Changes to the target display or
 * the set of displays recompute the display's normalized position within all displays and its
 * render resolution. Content and timeline changes refresh the elapsed/remaining time text, and
 * record changes refresh the window title.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Properties;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;
using TimelineSeekOrigin = OblaRo.Graphics.Animation.TimelineSeekOrigin;

namespace OblaRo.ViewModels.Presentation
{
    public abstract class PresentationDisplayViewModelBase : PresentationViewModelBase, IPresentationDisplayViewModelBase
    {
        /// <summary>
        /// Target display bounds as fractions of the union of all displays' pixel bounds, set by
        /// UpdateLayout.
        /// </summary>
        private Extent _normalizedDisplayBounds;
        private Thickness _normalizedDisplayMargins;
        private bool _isAlwaysOnTop;
        private bool _isSelected;
        private bool _isSelectable;
        private IDisplay _targetDisplay;
        /// <summary>
        /// Guarded by SyncLock. It is true while a NavigationService.Show call is in progress, so a
        /// second show request returns early.
        /// </summary>
        private bool _isShowing;
        /// <summary>
        /// Both time strings are null when there is no visible canvas or no non-empty timeline.
        /// </summary>
        private string _playbackTimeRemaining;
        private string _playbackTimeElapsed;

        // Events

        public event EventHandler<ValueChangeEventArgs<bool>> SelectedChanging;
        public event EventHandler SelectedChanged;
        public event EventHandler TargetDisplayChanged;

        #region Constructors

        protected PresentationDisplayViewModelBase(IDisplay target, IKeyHookService keyHookService, IPresentationContext presentationContext)
            : base(presentationContext.PresentationContent, presentationContext.PresentationCanvas, presentationContext.PresentationRenderer, presentationContext)
        {
            // TargetDisplay is set last. Its setter calls OnTargetDisplayChanged, which recomputes
            // resolution and layout. The DisplaysChanged subscription recomputes the layout
            // whenever displays are added or removed.
            IsSelectable = true;
            KeyHookService = keyHookService;
            TargetDisplay = target;
            PresentationContext.DisplaysChanged += PresentationContext_DisplaysChanged;
        }

        #endregion

        #region Methods

        public override void ResetToolbarToDefault()
        {
            base.ResetToolbarToDefault();
            // Only the waveform visibility is restored, copied from a fresh settings instance that
            // has its defaults applied.
            var ds = new PresentationSettings();
            ds.SetDefaults();
            AppSettings.Presentation.PresentationWaveformSettings.IsHidden = ds.PresentationWaveformSettings.IsHidden;
        }

        /// <summary>
        /// Both frame steps seek by StepSmall relative to the current position, forward or
        /// backward.
        /// </summary>
        public Task FrameStepForward() =>
            Content.Timeline.Seek(AppSettings.Audiovisuals.StepSmall, TimelineSeekOrigin.Current);

        public Task FrameStepBackward() =>
            Content.Timeline.Seek(-AppSettings.Audiovisuals.StepSmall, TimelineSeekOrigin.Current);

        public override void SetPresentationMode(PresentationMode mode)
        {
            base.SetPresentationMode(mode);
            // IsShown is read once after the base call, so both branches act on the same state.
            var isShown = IsShown;
            if (IsPresenting || IsOnAir)
            {
                RefreshDisplayName();
                OnPropertyChanged(nameof(IsPresenting));
                OnPropertyChanged(nameof(IsOnAir));
                // Showing is deferred through a 250 throttle. ShowThrottled checks the mode again
                // because it may have changed in the meantime.
                if (isShown == false)
                    Notifier.InvokeThrottled(ShowThrottled, 250);
            }
            else
            {
                if (isShown)
                    this.TryClose().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                OnPropertyChanged(nameof(IsPresenting));
                OnPropertyChanged(nameof(IsOnAir));
            }
        }

        private void ShowThrottled()
        {
            if (IsPresenting || IsOnAir)
                _ = ShowWindow().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        private async Task ShowWindow()
        {
            // The lock covers only the flag check and set, not the awaited Show, so a concurrent
            // caller returns instead of opening a second window.
            using (SyncLock.Lock())
            {
                if (_isShowing || IsShown)
                    return;
                _isShowing = true;
            }

            await NavigationService.Show(this);

            using (SyncLock.Lock())
            {
                _isShowing = false;
            }
        }

        protected override void OnViewAppeared()
        {
            base.OnViewAppeared();
            // The current mode is reapplied once the view exists, so the title and presenting
            // state are up to date.
            SetPresentationMode(PresentationContext.Mode);
        }

        protected override Task OnClosing()
        {
            // Deselecting while presenting reruns SetPresentationMode with IsPresenting now false.
            if (IsPresenting)
                IsSelected = false;
            return base.OnClosing();
        }

        protected override void OnAvailableSizeChanged()
        {
            Size s = AvailableSize;
            // With per-display DPI scaling the size is multiplied by the target's DpiScale,
            // defaulting to 1. For example, 1000×500 at a scale of 1.5 on both axes gives
            // 1500×750.
            if (Settings.IsPerDisplayDpiScalingEnabled)
                s *= (TargetDisplay?.DpiScale ?? new Vector(1f));
            AvailableResolution = s;
        }

        protected virtual void OnTargetDisplayChanged()
        {
            // The resolution is updated before the layout, and listeners of TargetDisplayChanged
            // are raised last.
            OnAvailableSizeChanged();
            UpdateLayout();
            Notifier.RaiseEvent(TargetDisplayChanged);
        }

        protected override void OnActiveRecordChanged(MediaRecordSet activeRecords)
        {
            // The base update and the title refresh happen inside one notification suspension
            // scope, which groups their property change notifications.
            using (BeginNotifySuspensionScope())
            {
                base.OnActiveRecordChanged(activeRecords);
                RefreshDisplayName();
            }
        }

        protected override void OnContentChanged(IReadOnlyArray<CanvasDrawing> added, IReadOnlyArray<CanvasDrawing> removed)
        {
            base.OnContentChanged(added, removed);
            UpdateProgress();
        }

        protected override void OnTimelinePositionChanged(TimeSpan position)
        {
            base.OnTimelinePositionChanged(position);
            UpdateProgress();
        }

        protected virtual void RefreshDisplayName()
        {
            // The title is built as the presentation name, plus the on-air label while presenting
            // on air, plus " - first / second" media labels when records are active.
            var name = Resources.Presentation_OblaRoPresentation;
            if (NavigationService.Presentation.IsPresentingOnAir)
                name += $" {Resources.Presentation_OnAir}";
            if (Content.ActiveRecordSet.IsEmpty == false)
            {
                var mediaLabel = FirstPaneMediaLabel;
                if (HasSecondPaneMedia)
                    mediaLabel += $" / {SecondPaneMediaLabel}";
                name += $" - {mediaLabel}";
            }
            DisplayName = name;
        }

        protected override void UpdateMediaLabels(IReadOnlyArray<IMediaRecord> records)
        {
            base.UpdateMediaLabels(records);
            UpdateProgress();
        }

        /// <summary>
        /// Worked example: two 1920×1080 displays side by side give union bounds 3840×1080. For the
        /// right display, bounds are (0.5, 0, 0.5, 1) and margins are left 0.5, top 0, right 0,
        /// bottom 0.
        /// </summary>
        private void UpdateLayout()
        {
            // calculate total display bounds
            var gb = NavigationService.Presentation.Displays.GetPixelBounds();
            // An empty union leaves the previous values in place and avoids dividing by a zero
            // width or height.
            if (gb.IsEmpty)
                return;

            // translate display to origin
            var o = -gb.TopLeft.ToVectorI();
            gb = gb.Translate(o);

            // correct target bounds
            var sb = TargetDisplay?.PixelBounds.Translate(o) ?? default;

            // calculate normalized display bounds
            var x = sb.X / (float)gb.Width;
            var y = sb.Y / (float)gb.Height;
            var w = sb.Width / (float)gb.Width;
            var h = sb.Height / (float)gb.Height;
            NormalizedDisplayBounds = new Extent(x, y, w, h);

            // calculate normalized display margins
            NormalizedDisplayMargins = new Thickness(x, y, 1 - NormalizedDisplayBounds.Right, 1 - NormalizedDisplayBounds.Bottom);
        }

        private void UpdateProgress()
        {
            var canvas = Content.ActiveCanvas;
            // A script canvas reports its own script timeline. Other canvases, or a script canvas
            // with no script timeline, fall back to the content timeline.
            ITimeline t = canvas is ScriptCanvas scc ? scc.ScriptTimeline : null;
            t ??= Content.Timeline;
            // The time text is cleared when there is no canvas, the canvas is hidden, or the
            // timeline is empty.
            if (canvas is not { IsVisible: true } || t is not { IsEmpty: false })
            {
                PlaybackTimeElapsed = null;
                PlaybackTimeRemaining = null;
                return;
            }

            var p = t.Position;
            var d = t.TotalRange.Duration;

            var useMs = Settings.StatusBarSettings.ShowMillisecondsInPlaybackTime;
            // For example, a position of 1 min 5.25 s gives "00:01:05.250" with milliseconds and
            // "00:01:05" without.
            var f = useMs
                ? "hh\\:mm\\:ss\\.fff"
                : "hh\\:mm\\:ss";

            PlaybackTimeElapsed = p.ToString(f);
            // The remaining time is the total range duration minus the current position.
            PlaybackTimeRemaining = (d - p).ToString(f);
        }

        #endregion

        #region Event handlers

        private void PresentationContext_DisplaysChanged(object sender, CollectionChangeEventArgs<IPresentationDisplayViewModelBase> e) =>
            UpdateLayout();

        private void HandleTargetDisplayChanged(object sender, EventArgs e) =>
            OnTargetDisplayChanged();

        private void HandleMediaLabelChanged(object sender, EventArgs e) =>
            RefreshDisplayName();

        #endregion

        #region Properties

        /// <summary>
        /// Presenting needs this display selected and the context in OffAir or OnAir mode. OnAir
        /// additionally makes IsOnAir true.
        /// </summary>
        public bool IsPresenting =>
            IsSelected && this.PresentationContext.Mode.EqualsAny(PresentationMode.OffAir, PresentationMode.OnAir);

        public bool IsOnAir =>
            IsSelected && this.PresentationContext.Mode == PresentationMode.OnAir;

        public IKeyHookService KeyHookService { get; }

        /// <summary>
        /// Undo history is shared with the presentation context, so CanUndo and CanRedo reflect
        /// edits from any view using it.
        /// </summary>
        public override IUndoService UndoService =>
            PresentationContext.UndoService;

        public IDisplay TargetDisplay
        {
            get => _targetDisplay;
            set
            {
                // The Changed subscription moves from the previous display to the new one, so only
                // the current target triggers OnTargetDisplayChanged.
                if (Notifier.SetProperty(ref _targetDisplay, value, out IDisplay previous, true))
                {
                    if (previous is not null)
                        previous.Changed -= HandleTargetDisplayChanged;
                    if (value is not null)
                        value.Changed += HandleTargetDisplayChanged;
                    OnTargetDisplayChanged();
                    OnPropertyChanged(nameof(TargetDisplay));
                }
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Selecting is refused when the display is not selectable. Deselecting is always
                // allowed.
                if (value && IsSelectable is false)
                    return;

                // raise before/change events
                if (SelectedChanging is { } ed && PropertyHelper.IsChanging(_isSelected, value))
                {
                    var e = new ValueChangeEventArgs<bool>(value, !value, true);
                    ed.Invoke(this, e);
                    if (e.IsCancelled)
                        return;
                }

                if (Notifier.SetProperty(ref _isSelected, value, out bool _, true))
                {
                    // IsPresenting and IsOnAir depend on selection, so the mode is reapplied,
                    // which may show or close the window.
                    SetPresentationMode(PresentationContext.Mode);

                    // raise after/changed events
                    Notifier.RaiseEvent(SelectedChanged);
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        public bool IsSelectable
        {
            get => _isSelectable;
            set => Notifier.SetProperty(ref _isSelectable, value);
        }

        public bool IsAlwaysOnTop
        {
            get => _isAlwaysOnTop;
            set => Notifier.SetProperty(ref _isAlwaysOnTop, value);
        }

        public Extent NormalizedDisplayBounds
        {
            get => _normalizedDisplayBounds;
            set => Notifier.SetProperty(ref _normalizedDisplayBounds, value);
        }

        public Thickness NormalizedDisplayMargins
        {
            get => _normalizedDisplayMargins;
            set => Notifier.SetProperty(ref _normalizedDisplayMargins, value);
        }

        public string PlaybackTimeRemaining
        {
            get => _playbackTimeRemaining;
            set => Notifier.SetProperty(ref _playbackTimeRemaining, value);
        }

        public string PlaybackTimeElapsed
        {
            get => _playbackTimeElapsed;
            set => Notifier.SetProperty(ref _playbackTimeElapsed, value);
        }

        public override bool CanUndo =>
            UndoService.CanUndo;

        public override bool CanRedo =>
            UndoService.CanRedo;

        public override bool IsInputFocusable =>
            true;

        #endregion
    }
}
