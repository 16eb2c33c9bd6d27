using CommunityToolkit.Mvvm.ComponentModel;
using MvvmCross.ViewModels;
using OblaRo.Extensions;
using OblaRo.Models;
using System;
using System.Threading.Tasks;

namespace OblaRo.ViewModels
{
    /// <summary>
    /// Instance-per-dependency means each consumer of ITuningViewModel gets its own instance with
    /// separate tuning state.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ITuningViewModel))]
    public class TuningViewModel
        : ViewModelBase, ITuningViewModel
    {
        private IClipRecord? _clip;
        private ILinkRecord? _link;
        private TuningMode _mode;
        private bool _canTuneClip;
        private bool _canTuneLink;
        private TimeSpan? _clipStartTime;
        private TimeSpan? _clipStopTime;
        private bool _isClipStartUntuned;
        private bool _isClipStopUntuned;
        private TimeSpan? _linkStartTime;
        private bool _isLinkStartUntuned;
        #region Constructors
        /// <summary>
        /// Creates a new tuning view model.
        /// </summary>
        public TuningViewModel(IViewModelContext viewModelContext)
            : base(viewModelContext)
        {

        }
        #endregion

        #region Reset

        /// <summary>
        /// The link is reset first because ResetLink may set Mode to Start. Mode is then set to
        /// Start again, which is a no-op if it already is.
        /// </summary>
        public void Reset()
        {
            ResetLink();
            // Setting Clip to null unbinds the old clip's events through the Clip setter.
            Clip = null;
            CanTuneClip = false;
            IsClipStartUntuned = true;
            IsClipStopUntuned = true;
            ClipStartTime = null;
            ClipStopTime = null;
            // The Mode setter is asynchronous and its events may cancel it, so Mode is not
            // guaranteed to be Start when this returns.
            Mode = TuningMode.Start;
        }

        public void ResetLink()
        {
            Link = null;
            CanTuneLink = false;
            IsLinkStartUntuned = true;
            LinkStartTime = null;
            // Leaves the Link mode because it has no target once the link is cleared. The other
            // modes are kept.
            if(Mode == TuningMode.Link)
            {
                Mode = TuningMode.Start;
            }
        }

        #endregion
        #region Event Handling

        public event AsyncEventHandler<ValueChangeEventArgs<TuningMode>>? ModeChanging;

        public event AsyncEventHandler<ValueChangeEventArgs<TuningMode>>? ModeChanged;

        public event EventHandler? TunePositionReset;

        /// <summary>
        /// Begins observing a clip's state.
        /// </summary>
        /// <param name="clip">The clip instance to bind</param>
        protected void BindClip(IClipRecord clip)
        {
            // A null clip is ignored so callers can pass an old or new value without checking it.
            if (clip == null) { return; }
            clip.AssociatedChanged += Clip_AssociatedChanged;
            clip.Deleted += Clip_Deleted;
        }

        /// <summary>
        /// Stops observing a clip's state.
        /// </summary>
        /// <param name="clip">The clip instance to unbind</param>
        protected void UnbindClip(IClipRecord clip)
        {
            if (clip == null) { return; }
            clip.AssociatedChanged -= Clip_AssociatedChanged;
            clip.Deleted -= Clip_Deleted;
        }

        /// <summary>
        /// Begins observing a link's state.
        /// </summary>
        /// <param name="link">The link instance to bind</param>
        protected void BindLink(ILinkRecord link)
        {
            if (link == null) { return; }
            link.Changed += Link_Changed;
            link.Deleted += Link_Deleted;
            link.AssociatedDeleted += Link_AssociatedDeleted;
        }

        /// <summary>
        /// Stops observing a link's state.
        /// </summary>
        /// <param name="link">The link instance to unbind</param>
        protected void UnbindLink(ILinkRecord link)
        {
            if (link == null) { return; }
            link.Changed -= Link_Changed;
            link.Deleted -= Link_Deleted;
            link.AssociatedDeleted -= Link_AssociatedDeleted;
        }

        private void Clip_Deleted(object? sender, EventArgs e)
        {
            // A deleted clip clears all tuning state, including the link.
            Reset();
        }

        private void Clip_AssociatedChanged(object? sender, EventArgs e)
        {
            OnClipChanged();
        }
        
        private void Link_Deleted(object? sender, EventArgs e)
        {
            // Only the link state is cleared here. The clip stays under tuning.
            ResetLink();
        }

        private void Link_Changed(object? sender, EventArgs e)
        {
            OnLinkChanged();
        }

        private void Link_AssociatedDeleted(object? sender, EventArgs e)
        {
            // Deletion of the link's associated record is handled the same way as deletion of the
            // link.
            ResetLink();
        }

        #endregion
        #region Refresh

        public void Refresh()
        {
            RefreshInternal();
        }

        /// <summary>
        /// Returns which clip times differ from the stored values before they are overwritten. The
        /// comparison must run before the assignments below.
        /// </summary>
        private (bool startTimeChanged, bool stopTimeChanged) RefreshInternal()
        {
            var clip = Clip;
            var limit = Clip?.Limit;
            // With no clip, both flags report a change, and the stored times become zero rather
            // than null.
            var startTimeChanged = clip is not null ? !clip.TimeRange.Begin.IsEquivalent(ClipStartTime) : true;
            var stopTimeChanged = clip is not null ? !clip.TimeRange.End.IsEquivalent(ClipStopTime) : true;
            // With no limit, both ends count as untuned.
            IsClipStartUntuned = limit is not null ? !limit.IsStartTuned : true;
            IsClipStopUntuned = limit is not null ? !limit.IsStopTuned : true;
            ClipStartTime = clip is not null ? clip.TimeRange.Begin : TimeSpan.Zero;
            ClipStopTime = clip is not null ? clip.TimeRange.End : TimeSpan.Zero;
            return (startTimeChanged, stopTimeChanged);
        }

        /// <summary>
        /// The times are refreshed before the link check, and the reset event is raised last so
        /// listeners see the final state.
        /// </summary>
        private void OnClipChanged()
        {
            var clip = Clip;
            var (startTimeChanged, stopTimeChanged) = RefreshInternal();

            if(clip is not null)
            {
                // Dissociate the clip from its link if their 
                // case/segment associations no longer match
                if (!clip.IsEquivalent(Link?.Parent))
                {
                    Link = null;
                }
            }

            // The playback position is reset only when the end currently being tuned has moved.
            if ((startTimeChanged && IsTuningClipStart) ||
                (stopTimeChanged && IsTuningClipStop))
            {
                RaiseTunePositionReset();
            }
        }

        private void OnLinkChanged()
        {
            var link = Link;
            // With no link there is never a position reset, but the untuned flag becomes true.
            var startTimeChanged = link != null && !link.StartTime.IsEquivalent(LinkStartTime);
            // A link without attributes counts as untuned.
            IsLinkStartUntuned = link == null || link.Attributes?.IsTuned != true;
            LinkStartTime = link?.StartTime;
            if (IsTuningLinkStart && startTimeChanged)
            {
                RaiseTunePositionReset();
            }
        }

        #endregion
        #region Modes

        /// <summary>
        /// Listeners of ModeChanging may cancel the change. The field is written only after they
        /// all return without cancelling.
        /// </summary>
        private async Task SetMode(TuningMode mode)
        {
            // Must have changed
            var previous = _mode;
            // Setting the current mode again raises no events.
            if (mode == previous) { return; }

            // Mode changes raise async events, so the plain property setter pattern is not used

            var args = new ValueChangeEventArgs<TuningMode>(
                value: mode,
                previous: previous,
                isCancelable: true);

            // Fire mode changing event
            await Notifier.RaiseEvent(ModeChanging, args);

            if (args.IsCancelled)
            {
                return;
            }

            // Set to updated value
            Notifier.SetProperty(ref _mode, mode, nameof(Mode));

            // A new args object is built so that ModeChanged handlers see isCancelable as false, and
            // a cancellation in the first args cannot carry over.
            args = new ValueChangeEventArgs<TuningMode>(
                value: mode,
                previous: previous,
                isCancelable: false);

            // Fire mode changed event
            await Notifier.RaiseEvent(ModeChanged, args);

            // Notify mode-specific properties
            OnPropertyChanged(nameof(IsTuningClipStart));
            // The three IsTuning flags depend on Mode, so they must be re-raised after every
            // committed change.
            OnPropertyChanged(nameof(IsTuningClipStop));
            OnPropertyChanged(nameof(IsTuningLinkStart));
        }

        private void RaiseTunePositionReset()
        {
            TunePositionReset?.Invoke(this, EventArgs.Empty);
        }

        #endregion
        #region Properties

        /// <summary>
        /// Gets or sets the mode that determines which tuning properties are available and applicable.
        /// </summary>
        public TuningMode Mode
        {
            get { return _mode; }
            // Fire-and-forget: reading Mode right after this setter may still return the old value
            // while the async handlers run, or if they cancel.
            set { SetMode(value).HandleFaulted(LogAspect.Tasks_BackgroundOperation); }
        }

        /// <summary>
        /// Gets the audiovisual record that contains the tuned clip.
        /// </summary>
        public IAudiovisualRecord? Audiovisual => Segment?.Parent as IAudiovisualRecord;

        /// <summary>
        /// Gets the segment record that contains the tuned clip.
        /// </summary>
        public ISegmentRecord? Segment => Clip?.Parent as ISegmentRecord;

        /// <summary>
        /// Gets or sets the clip record to tune.
        /// </summary>
        public IClipRecord? Clip
        {
            get
            {
                return _clip;
            }
            set
            {
                // Nothing runs when the same clip is assigned again.
                if (!Notifier.SetProperty(ref _clip, value, out var oldValue))
                    return;

                // Disassociate from the old clip
                if (oldValue != null)
                {
                    // Events are unbound before OnClipChanged, so the old clip's handlers cannot
                    // fire during the refresh.
                    UnbindClip(oldValue);
                }

                // Update state
                OnClipChanged();

                // Associate with the new clip
                if (value != null)
                {
                    BindClip(value);
                }

                // Audiovisual and Segment are derived from Clip and are re-raised after the clip
                // changes.
                OnPropertyChanged(nameof(Audiovisual));
                OnPropertyChanged(nameof(Segment));
                OnPropertyChanged(nameof(HasClip));
                OnPropertyChanged(nameof(Clip));
            }
        }

        /// <summary>
        /// Gets or sets the link record to tune.
        /// </summary>
        public ILinkRecord? Link
        {
            get
            {
                return _link;
            }
            set
            {
                if (!Notifier.SetProperty(ref _link, value, out var oldValue))
                    return;

                // Disassociate from the old link
                if (oldValue != null)
                {
                    // Unbinding, refreshing and then binding follow the same order as in the Clip
                    // setter.
                    UnbindLink(oldValue);
                }

                // Update state
                OnLinkChanged();

                // Associate with the new link
                if (value != null)
                {
                    BindLink(value);
                }

                OnPropertyChanged(nameof(HasLink));
                OnPropertyChanged(nameof(Link));
            }
        }

        /// <summary>
        /// Gets or sets the start time of the clip.
        /// </summary>
        public TimeSpan? ClipStartTime
        {
            get
            {
                return _clipStartTime;
            }
            set
            {
                if (!Notifier.SetProperty(ref _clipStartTime, value, out var oldValue))
                    return;

                // A change of start time changes the duration, so both duration properties are
                // notified with it.
                OnPropertyChanged(nameof(ClipDurationText));
                OnPropertyChanged(nameof(ClipDuration));
                OnPropertyChanged(nameof(ClipStartTime));
            }
        }

        /// <summary>
        /// Gets or sets the stop time of the clip.
        /// </summary>
        public TimeSpan? ClipStopTime
        {
            get
            {
                return _clipStopTime;
            }
            set
            {
                if (!Notifier.SetProperty(ref _clipStopTime, value, out var oldValue))
                    return;

                OnPropertyChanged(nameof(ClipDurationText));
                OnPropertyChanged(nameof(ClipDuration));
                OnPropertyChanged(nameof(ClipStopTime));
            }
        }

        public TimeSpan? ClipDuration
        {
            get
            {
                var startTime = ClipStartTime;
                var stopTime = ClipStopTime;
                // Returns null unless both ends are set. No check keeps stop after start, so the
                // duration can be negative.
                if (!(startTime.HasValue && stopTime.HasValue))
                    return null;
                else
                    return stopTime.Value - startTime.Value;
            }
        }

        /// <summary>
        /// Gets the duration time as a display-friendly string.
        /// </summary>
        public string ClipDurationText => ClipDuration?.ToDurationString() ?? string.Empty;

        /// <summary>
        /// Determines whether the clip begin time is untuned.
        /// </summary>
        public bool IsClipStartUntuned
        {
            get
            {
                return _isClipStartUntuned;
            }
            set { Notifier.SetProperty(ref _isClipStartUntuned, value ); }
        }

        /// <summary>
        /// Determines whether the clip stop time is untuned.
        /// </summary>
        public bool IsClipStopUntuned
        {
            get
            {
                return _isClipStopUntuned;
            }
            set { Notifier.SetProperty(ref _isClipStopUntuned, value); }
        }

        /// <summary>
        /// Gets or sets the start time of the link.
        /// </summary>
        public TimeSpan? LinkStartTime
        {
            get
            {
                return _linkStartTime;
            }
            set { Notifier.SetProperty(ref _linkStartTime, value); }
        }
        
        /// <summary>
        /// Determines whether the link start time is untuned.
        /// </summary>
        public bool IsLinkStartUntuned
        {
            get
            {
                return _isLinkStartUntuned;
            }
            set { Notifier.SetProperty(ref _isLinkStartUntuned, value); }
        }

        /// <summary>
        /// Determines whether the view model is associated with content (clip) that can be changed.
        /// </summary>
        public bool HasClip => Clip != null;

        /// <summary>
        /// Determines whether the view model is associated with content (link) that can be changed.
        /// </summary>
        public bool HasLink => Link != null;

        /// <summary>
        /// Determines whether the current content's link can be modified.
        /// </summary>
        public bool CanTuneLink
        {
            get 
            {
                return _canTuneLink;
            }
            set
            {
                if (!Notifier.SetProperty(ref _canTuneLink, value, out var oldValue))
                    return;

                // Every IsTuning flag combines a Can flag with Mode, so each is re-raised here.
                OnPropertyChanged(nameof(IsTuningClipStart));
                OnPropertyChanged(nameof(IsTuningClipStop));
                OnPropertyChanged(nameof(IsTuningLinkStart));
                OnPropertyChanged(nameof(CanTuneLink));
            }
        }

        /// <summary>
        /// Determines whether the current content's clip can be trimmed or its time changed.
        /// </summary>
        public bool CanTuneClip 
        {
            get 
            {
                return _canTuneClip;
            }
            set 
            {
                if (!Notifier.SetProperty(ref _canTuneClip, value, out var oldValue))
                    return;

                OnPropertyChanged(nameof(IsTuningClipStart));
                OnPropertyChanged(nameof(IsTuningClipStop));
                OnPropertyChanged(nameof(IsTuningLinkStart));
                OnPropertyChanged(nameof(CanTuneClip));
            }
        }

        /// <summary>
        /// Gets or sets whether the clip's start time is being modified.
        /// </summary>
        public bool IsTuningClipStart
        {
            get { return CanTuneClip && Mode == TuningMode.Start; }
            set
            {
                // Setting this to false while in Start mode commits the edited start time to the
                // clip's limit. Setting it to true only switches the mode.
                if (!value && Mode == TuningMode.Start)
                {
                    var startTime = ClipStartTime;
                    if (CanTuneClip && startTime.HasValue)
                    {
                        // Safe to dereference only while CanTuneClip implies a clip is present.
                        // Reset clears both together.
                        var limit = Clip!.Limit;
                        if (limit != null)
                        {
                            limit.SetBeginTime(startTime.Value);
                            RaiseTunePositionReset();
                        }
                    }
                }
                else if (value)
                {
                    Mode = TuningMode.Start;
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the clip's stop time is being modified.
        /// </summary>
        public bool IsTuningClipStop
        {
            get { return CanTuneClip && Mode == TuningMode.Stop; }
            set
            {
                // Same commit pattern as the start: turning the flag off in Stop mode writes the
                // edited stop time to the limit.
                if (!value && Mode == TuningMode.Stop)
                {
                    var stopTime = ClipStopTime;
                    if (CanTuneClip && stopTime.HasValue)
                    {
                        var limit = Clip!.Limit;
                        if (limit != null)
                        {
                            limit.SetEndTime(stopTime.Value);
                            RaiseTunePositionReset();
                        }
                    }
                }
                else if (value)
                {
                    Mode = TuningMode.Stop;
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the link's start time is being modified.
        /// </summary>
        public bool IsTuningLinkStart
        {
            get { return CanTuneLink && Mode == TuningMode.Link; }
            set
            {
                if (!value && Mode == TuningMode.Link)
                {
                    var startTime = LinkStartTime;
                    if (CanTuneLink && startTime.HasValue)
                    {
                        // The edited start time is written back to the link, which may raise
                        // Link.Changed and cause OnLinkChanged to run.
                        Link!.StartTime = startTime.Value;
                        RaiseTunePositionReset();
                    }
                }
                else if (value)
                {
                    Mode = TuningMode.Link;
                }
            }
        }
        #endregion
    }
}
