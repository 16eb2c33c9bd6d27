/*
 * Tracks a playback position inside TotalRange, with CueRange as a sub-range whose end stops
 * playback and raises EndCueRange. Every position change goes through SeekToInternal, which clamps
 * the target and passes it to OnPositionChanged; that method stores the position, raises
 * PositionChanged and starts the cue-end or total-end handling. With its own clock, playing starts
 * a 33 ms timer that derives the position from the wall-clock time since playback began multiplied
 * by PlaybackRate. Continuous seeking uses a second timer in the same way. PauseInternal applies
 * the deferred seek and cue range, resets the playing state and disposes both timers.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Extensions;
using TimelineSeekOrigin = OblaRo.Graphics.Animation.TimelineSeekOrigin;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;
using IPlaybackState = OblaRo.Graphics.Animation.IPlaybackState;

namespace OblaRo.Drawing.Animation;

public class Timeline : ConstructibleObject<Timeline>, ITimeline, INotify, INotifyPropertyChanged
{
	#region EVENTS
	public event EventHandler<ValueChangeEventArgs<TimeRange>>	CueRangeChanged;
	public event EventHandler<ValueChangeEventArgs<TimeSpan>>	PositionChanged;
	public event EventHandler<ChangeEventArgs<IPlaybackState>>	PlaybackStateChanged;
	public event EventHandler									EndCueRange;
	#region METHOD
	/// <summary>
	/// Runs when the position first reaches TotalRange.End. It pauses with playing and seeking
	/// forward disabled but seeking backward allowed. The pause is not awaited, and any fault is
	/// only logged.
	/// </summary>
	protected virtual void OnEnded() => PauseInternal(false, false, true, null).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
	/// <summary>
	/// Handles reaching CueRange.End while playing. It pauses first, which disposes the timers,
	/// then jumps to the requested end position. EndCueRange is raised asynchronously only after
	/// both steps.
	/// </summary>
	protected virtual async Task OblaRoEnd()
	{
		await Pause();

		var cueRangeEndSeekPosition = SeekToOblaRoEnd;
		if (cueRangeEndSeekPosition is not null)
			await SeekToInternal(cueRangeEndSeekPosition.Value);

		Notifier.RaiseEvent(EndCueRange, sync: false).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
	}
	/// <summary>
	/// Receives a target already clamped by SeekToInternal. The boundary tests compare whole
	/// milliseconds. With TotalRange 0–10 s, a move from 9.5 s to 10 s gives newPositionRaw 10000,
	/// which equals tMax, so isEnded is true. A later call starting from 10 s has wasAtEnd true, so
	/// the end is handled only once.
	/// </summary>
	protected virtual void OnPositionChanged(TimeSpan playerPosition)
	{
		var range			= TotalRange;
		var prevPosition	= _position;
		var prevPositionRaw	= (long) prevPosition.TotalMilliseconds;
		var tMin			= (long) range.Begin.TotalMilliseconds;
		var tMax			= (long) range.End.TotalMilliseconds;
		// used to avoid floating point conversion errors
		var newPositionRaw	= Math.Max(tMin, Math.Min((long) playerPosition.TotalMilliseconds, tMax));

		var wasAtBegin		= prevPositionRaw == tMin;
		var wasAtEnd		= prevPositionRaw == tMax;
		var isAtBegin		= newPositionRaw == tMin;
		var isAtEnd			= newPositionRaw == tMax;
		var isEnded			= (!wasAtEnd && isAtEnd);
		var hasChanged		= newPositionRaw != prevPositionRaw;

		var cueRangeEnd			= CueRange.End;
		var isPlaying			= IsPlaying;
		var wasPastCueRangeEnd	= prevPosition >= cueRangeEnd;
		var isPastCueRangeEnd	= playerPosition >= cueRangeEnd;

		// The cue end counts as reached only while playing and only on the call that crosses it. A
		// paused seek past the end, or a later tick beyond it, does not end the cue again.
		var hasReachedCueRangeEnd	= (isPlaying && !wasPastCueRangeEnd && isPastCueRangeEnd);

		// Changes smaller than a millisecond are dropped here: the position is not stored and no
		// event is raised.
		if (!hasChanged)
			return;

		// The stored position snaps to the boundary that was crossed, so listeners see exactly
		// CueRange.End or TotalRange.End.
		if (hasReachedCueRangeEnd)
			playerPosition = CueRange.End;
		else if (isEnded)
			playerPosition = TotalRange.End;

		_position = playerPosition;
		PositionChanged?.Invoke(this, new ValueChangeEventArgs<TimeSpan>(playerPosition, prevPosition));

		// The end handlers start after PositionChanged has been raised and are not awaited; their
		// faults are only logged.
		if (hasReachedCueRangeEnd)
			OblaRoEnd().HandleFaulted(LogAspect.Tasks_BackgroundOperation);

		if (isEnded)
			OnEnded();

		// IsAtBegin and IsAtEnd can only change when the old or new position lies on a boundary,
		// so other moves skip these notifications.
		if (wasAtBegin || wasAtEnd || isAtBegin || isAtEnd)
		{
			OnPropertyChanged(nameof(IsAtBegin));
			OnPropertyChanged(nameof(IsAtEnd));
		}
	}
	/// <summary>
	/// With its own clock, the tick timer starts at once and repeats every 33 ms. Ticks that arrive
	/// before PlayInternal records the start time and position return early in OnPlaybackInterval.
	/// </summary>
	protected virtual Task OnPlaying(float playbackRate)
	{
		if (HasClock)
			_playbackIntervalTimer = new Timer(OnPlaybackInterval, this, 0, 33);

		return Task.CompletedTask;
	}
	/// <summary>
	/// Applies the one-shot values set by Play. Each value is cleared before it is used, so it
	/// takes effect on one pause only.
	/// </summary>
	protected virtual async Task OnPausing()
	{
		var seekToStatePosition = SeekToOnPause;
		if (seekToStatePosition is not null)
		{
			SeekToOnPause = null;
			await SeekToInternal(seekToStatePosition.Value);
		}

		var cueRangeAfterPause	= SetCueRangeOnPause;
		if (cueRangeAfterPause is not null)
		{
			SetCueRangeOnPause	= null;
			CueRange			= cueRangeAfterPause.Value;
		}
	}
	protected virtual void OnContinuousSeeking() { }
	protected virtual Task OnSeeking(TimeSpan position) => Task.CompletedTask;
	#endregion
	#region NOTIFICATIONS
	public IPlaybackState PreviousPlaybackState { get; private set; } = (PlaybackState) default;
	#endregion
	#endregion

	#region CONSTRUCTION
	public Timeline() : this(true, TimeRange.Empty, null) { }
	public Timeline(bool hasOwnClock, TimeRange? range = null, TimeSpan? position = null)
	{
		HasClock	= hasOwnClock;
		CanPlay		= true;

		// Supplying a range moves the state from NotInitialized to paused.
		if (range is not null)
		{
			TotalRange		= range.Value;
			PlaybackState	= OblaRo.Drawing.Animation.PlaybackState.Paused(null, null);
		}

		if (position is not null)
		{
			// The seek is not awaited and is clamped against the TotalRange set just above.
			Seek(position.Value, TimelineSeekOrigin.Begin).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
			PlaybackState	= OblaRo.Drawing.Animation.PlaybackState.Paused(position, null);
		}
	}
	public override void CopyTo(Timeline destination, bool deepCopy = false)
	{
		// TotalRange is copied first because its setter rewrites CueRange; the next line then
		// overwrites CueRange with the source's value. The restriction flag is copied before the
		// seek, so the seek is clamped the same way as in the source.
		destination.TotalRange						= TotalRange;
		destination.CueRange						= CueRange;
		destination.IsPositionRestrictedToCueRange	= IsPositionRestrictedToCueRange;
		destination.Seek(Position, TimelineSeekOrigin.Begin).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
	}
	#endregion

	#region PUBLIC METHODS
	/// <summary>
	/// CueRange is assigned before the one-shot values because changing it resets SeekToOblaRoEnd
	/// to the new end and clears SeekToOnPause. The method then seeks to begin and starts playing.
	/// </summary>
	public async Task<bool> Play(TimeSpan begin, TimeSpan end, TimeSpan? seekToOnPause = null, TimeSpan? seekToOnEnded = null, TimeRange? setCueRangeOnPause = null)
	{
		CueRange			= new TimeRange(begin, end);
		SeekToOblaRoEnd		= seekToOnEnded;
		SeekToOnPause		= seekToOnPause;
		SetCueRangeOnPause	= setCueRangeOnPause;

		await SeekToInternal(begin);
		return await Play();
	}
	public async Task<bool> Play()
	{
		if (IsPlaying)
			return true;

		// Starting is refused unless CanPlay is set, the state is paused and the position is not
		// already at CueRange.End.
		using (BeginNotifySuspensionScopeLocked(false))
		{
			var canStart = CanPlay && PlaybackState.IsPaused && !Position.IsEquivalent(CueRange.End);
			if (!canStart)
				return false;
		}

		await PlayInternal(1f);
		return true;
	}
	public async Task<bool> Pause()
	{
		if (IsPaused)
			return true;

		// The capability flags are worked out from the current position before pausing, because
		// PauseInternal applies them exactly as given.
		var canPlay			= !Position.IsEquivalent(CueRange.End);
		var canPause		= CanPause && PlaybackState.IsRunning;
		var canSeekForward	= !IsAtEnd && CanSeekForward && PlaybackState.IsInitialized;
		var canSeekBackward	= !IsAtBegin && CanSeekBackward && PlaybackState.IsInitialized;

		if (!canPause)
			return false;

		await PauseInternal(canPlay, canSeekForward, canSeekBackward, null);
		return true;
	}
	/// <summary>
	/// Resolves the target against the chosen origin, and SeekToInternal then clamps it. For
	/// example, Current with Position 4 s and offset -1 s targets 3 s. End with offset 2 s targets
	/// beyond TotalRange.End and is clamped back to it.
	/// </summary>
	public Task<bool> Seek(TimeSpan offset, TimelineSeekOrigin origin = TimelineSeekOrigin.Begin)
	{
		var target = offset;
		switch (origin)
		{
			case TimelineSeekOrigin.Current:
				target = Position + offset;
				break;
			case TimelineSeekOrigin.CueBegin:
				target = CueRange.Begin + offset;
				break;
			case TimelineSeekOrigin.CueEnd:
				target = CueRange.End + offset;
				break;
			case TimelineSeekOrigin.End:
				target = TotalRange.End + offset;
				break;
		}

		return SeekToInternal(target);
	}
	/// <summary>
	/// A zero rate pauses first and is then still recorded as the rate. IsContinuouslySeeking
	/// treats a zero rate as not seeking, and no seek timer is started for it.
	/// </summary>
	public async Task<bool> ContinuouslySeek(float rate)
	{
		if (rate.IsEquivalentToZero())
			await Pause();

		ContinuouslySeekInternal(rate);
		return true;
	}
	/// <summary>
	/// Returns false when the cue range already spans the whole total range, in which case nothing
	/// is assigned.
	/// </summary>
	public bool ResetCueRange()
	{
		var cueRange	= CueRange;
		var totalRange	= TotalRange;
		if (cueRange.Begin == totalRange.Begin && cueRange.End == totalRange.End)
			return false;

		CueRange = totalRange;
		return true;
	}
	/// <summary>
	/// Applies a saved state in a fixed order: position, then cue range, then the mode. Any speed
	/// other than 1 is restored as continuous seeking rather than as playback.
	/// </summary>
	public async Task<bool> SetPlaybackState(IPlaybackState newState)
	{
		if (newState.LastKnownPosition is not null)
			await Seek(newState.LastKnownPosition.Value, TimelineSeekOrigin.Begin);

		if (newState.CueRange is not null)
			CueRange = newState.CueRange.Value;

		if (!newState.IsRunning)
			return await Pause();

		if (newState.Speed != 1f)
			return await ContinuouslySeek(newState.Speed);

		return await Play();
	}
	#endregion

	#region PROTECTED METHODS
	/// <summary>
	/// OnPlaying runs first so the clock timer exists before the start fields are set. The playing
	/// fields are set together and the rate-dependent properties are notified again.
	/// ContinuousSeekRate is cleared so that Speed reports the playback rate.
	/// </summary>
	protected async Task PlayInternal(float playbackRate)
	{
		await OnPlaying(playbackRate);

		using (BeginNotifySuspensionScopeLocked(false))
		{
			PlaybackRate			= playbackRate;
			PlaybackState			= OblaRo.Drawing.Animation.PlaybackState.Playing(playbackRate, null, null);
			_isPlaying				= true;
			_playbackBeginPosition	= Position;
			_playbackBegin			= DateTime.Now;
			CanPlay					= false;
			CanPause				= true;
			CanSeekForward			= true;
			CanSeekBackward			= true;
			ContinuousSeekRate		= null;

			OnPropertyChanged(nameof(IsSeekingForward));
			OnPropertyChanged(nameof(IsSeekingBackward));
			OnPropertyChanged(nameof(Speed));
			OnPropertyChanged(nameof(IsPaused));
			OnPropertyChanged(nameof(IsPlaying));
		}
	}
	/// <summary>
	/// OnPausing runs first to apply the deferred seek and cue range. Disposing both timers
	/// afterwards stops any further ticks from moving the position.
	/// </summary>
	protected async Task PauseInternal(bool canPlay, bool canSeekForward, bool canSeekBackward, PlaybackState? newStateIfNotPaused = null)
	{
		await OnPausing();

		using (BeginNotifySuspensionScopeLocked(false))
		{
			PlaybackState			= newStateIfNotPaused ?? OblaRo.Drawing.Animation.PlaybackState.Paused(null, null);
			_isPlaying				= false;
			_playbackBeginPosition	= null;
			_playbackBegin			= null;
			CanPlay					= canPlay;
			CanPause				= false;
			CanSeekForward			= canSeekForward;
			CanSeekBackward			= canSeekBackward;
			ContinuousSeekRate		= null;

			OnPropertyChanged(nameof(IsSeekingForward));
			OnPropertyChanged(nameof(IsSeekingBackward));
			OnPropertyChanged(nameof(Speed));
			OnPropertyChanged(nameof(IsPaused));
			OnPropertyChanged(nameof(IsPlaying));

			if (_continuousSeekIntervalTimer != null)
			{
				_continuousSeekIntervalTimer.Dispose();
				_continuousSeekIntervalTimer = null;
			}

			if (_playbackIntervalTimer != null)
			{
				_playbackIntervalTimer.Dispose();
				_playbackIntervalTimer = null;
			}
		}
	}
	/// <summary>
	/// PlaybackRate is reset to 1 and the playback start fields are nulled, so the ticks of any
	/// running clock timer return early. Setting ContinuousSeekRate records the current position
	/// and time as the anchor for the seek timer.
	/// </summary>
	protected void ContinuouslySeekInternal(float rate)
	{
		using (BeginNotifySuspensionScopeLocked(false))
		{
			PlaybackRate			= 1f;
			OnContinuousSeeking();
			PlaybackState			= OblaRo.Drawing.Animation.PlaybackState.ContinuouslySeeking(rate, null, null);
			_isPlaying				= false;
			_playbackBeginPosition	= null;
			_playbackBegin			= null;
			CanPlay					= false;
			CanPause				= true;
			CanSeekForward			= true;
			CanSeekBackward			= true;
			ContinuousSeekRate		= rate;

			OnPropertyChanged(nameof(IsSeekingForward));
			OnPropertyChanged(nameof(IsSeekingBackward));
			OnPropertyChanged(nameof(Speed));
			OnPropertyChanged(nameof(IsPaused));
			OnPropertyChanged(nameof(IsPlaying));

			// The timer period is ContinuousSeekInterval seconds, 1/60 s (about 16.7 ms) by
			// default. An existing timer is kept, so a rate change reuses it with the new anchor.
			if (_continuousSeekIntervalTimer == null && !rate.IsEquivalentToZero())
			{
				var interval = _continuousSeekInterval;
				_continuousSeekIntervalTimer = new Timer(OnContinuouslySeekByInterval, this, TimeSpan.Zero, TimeSpan.FromSeconds(interval));
			}
		}
	}
	/// <summary>
	/// Clamps the target to TotalRange and then, when restricted, to CueRange. An unchanged target
	/// returns before any hooks run. Reaching either end of TotalRange pauses, and the seek flags
	/// are recomputed from the new position.
	/// </summary>
	protected async Task<bool> SeekToInternal(TimeSpan position)
	{
		var range	= TotalRange;
		position	= position.Constrain(range.Begin, range.End);
		if (position == Position)
			return true;

		if (IsPositionRestrictedToCueRange)
			position = position.Constrain(CueRange);

		await OnSeeking(position);
		OnPositionChanged(position);

		var isBegin	= position <= range.Begin;
		var isEnd	= position >= range.End;
		if (isBegin || isEnd)
			await Pause();

		// While not playing, play is allowed again unless a continuous seek is in progress.
		if (!IsPlaying)
			CanPlay = !IsContinuouslySeeking;

		CanSeekForward	= !isEnd && PlaybackState.IsInitialized;
		CanSeekBackward	= !isBegin && PlaybackState.IsInitialized;
		return true;
	}
	#endregion

	#region PRIVATE
	#region METHODS
	/// <summary>
	/// Clock tick: the target is the start position plus the elapsed wall time times PlaybackRate.
	/// A start at 2 s with 500 ms elapsed at rate 1 seeks to 2.5 s. Fields are read into locals
	/// first because pausing can null them while this timer callback runs on another thread.
	/// </summary>
	private void OnPlaybackInterval(object state)
	{
		var begin			= _playbackBegin;
		var beginPosition	= _playbackBeginPosition;
		var rate			= PlaybackRate;
		if (beginPosition is null || begin is null)
			return;

		var elapsed		= (DateTime.Now - begin.Value).Multiply(rate);
		var position	= beginPosition.Value + elapsed;
		SeekToInternal(position).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
	}
	/// <summary>
	/// Uses the same computation, anchored where ContinuousSeekRate was set. At rate -2 from 5 s,
	/// one second later it seeks to 3 s, and SeekToInternal clamps the result at TotalRange.Begin.
	/// </summary>
	private void OnContinuouslySeekByInterval(object state)
	{
		var begin			= _continuousSeekBegin;
		var beginPosition	= _continuousSeekBeginPosition;
		var rate			= _continuousSeekRate;
		if (beginPosition is null || begin is null || rate is null)
			return;

		var elapsed		= (DateTime.Now - begin.Value).Multiply(rate.Value);
		var position	= beginPosition.Value + elapsed;
		SeekToInternal(position).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
	}
	/// <summary>
	/// Runs after every CueRange change. A restricted position before the new begin is moved onto
	/// it, and the new cue end becomes the post-end seek target. A timeline already playing past
	/// the new end is ended before CueRangeChanged is raised.
	/// </summary>
	private async Task OblaRoRangeChanged(TimeRange value, TimeRange previous)
	{
		if (Position < value.Begin && IsPositionRestrictedToCueRange)
			await SeekToInternal(value.Begin);

		SeekToOblaRoEnd	= value.End;
		SeekToOnPause	= null;

		if (IsPlaying && Position > value.End)
			await OblaRoEnd();

		var args = new ValueChangeEventArgs<TimeRange>(value, previous);
		await Notifier.RaiseEvent(CueRangeChanged, args, sync: false);
	}
	#endregion
	#region FIELDS
	private bool		_isPlaying;

	private bool		_canPlay;
	private bool		_canPause;
	private bool		_canSeekForward;
	private bool		_canSeekBackward;

	/// <summary>
	/// Measured in seconds and converted with TimeSpan.FromSeconds to give the seek timer period.
	/// </summary>
	private float		_continuousSeekInterval			= 1f / 60;

	private float		_playbackRate					= 1f;
	private TimeRange	_totalRange;
	private TimeSpan	_position;
	private bool		_isPositionRestrictedToCueRange;

	/// <summary>
	/// Wall-clock time and position at which playback began. Both are null whenever the timeline is
	/// not playing, which makes clock ticks do nothing.
	/// </summary>
	private DateTime?	_playbackBegin;
	private TimeSpan?	_playbackBeginPosition;
	private Timer		_playbackIntervalTimer			= null;

	private TimeRange	_cueRange;

	/// <summary>
	/// Anchor for continuous seeking, set and cleared by the ContinuousSeekRate setter.
	/// </summary>
	private DateTime?	_continuousSeekBegin;
	private TimeSpan?	_continuousSeekBeginPosition;
	private Timer		_continuousSeekIntervalTimer	= null;
	private float?		_continuousSeekRate;
	#endregion
	#region PROPERTIES
	/// <summary>
	/// The rate at which playback of the timeline will continue,
	/// until paused.
	/// </summary>
	protected float PlaybackRate
	{
		get => _playbackRate;
		private set => Notifier.SetProperty(ref _playbackRate, value);
	}
	#endregion
	#region NOTIFICATIONS
	private IPlaybackState _playbackState = OblaRo.Drawing.Animation.PlaybackState.NotInitialized;
	public IPlaybackState PlaybackState
	{
		get => _playbackState;
		private set
		{
			// Dependent notifications and PlaybackStateChanged fire only on an actual change. The
			// event is raised asynchronously and is not awaited.
			if (Notifier.SetProperty(ref _playbackState, value, out var previous))
			{
				PreviousPlaybackState = previous;

				// Update dependent properties
				OnPropertyChanged(nameof(IsAtBegin));
				OnPropertyChanged(nameof(IsAtEnd));
				OnPropertyChanged(nameof(IsSeekingForward));
				OnPropertyChanged(nameof(IsSeekingBackward));
				OnPropertyChanged(nameof(Speed));
				OnPropertyChanged(nameof(IsPaused));
				OnPropertyChanged(nameof(PreviousPlaybackState));

				// Notify externally
				Notifier.RaiseEvent(PlaybackStateChanged, new ChangeEventArgs<IPlaybackState>(value, previous), sync: false);
				OnPropertyChanged();
			}
		}
	}
	public TimeSpan Position
	{
		get => _position;
	}
	public TimeRange TotalRange
	{
		get => _totalRange;
		protected set
		{
			// Shrinks the cue range to fit the new total range, and widens a cue end of zero to
			// the total end. For example, cue 2–12 s against total 0–10 s becomes 2–10 s, and cue
			// 0–0 becomes 0–10 s.
			if (!Notifier.SetProperty(ref _totalRange, value, out var oldPosition))
				return;

			var range = CueRange;
			TimeSpan cueRangeBegin = range.Begin,
					 cueRangeEnd = range.End;

			if (cueRangeBegin < value.Begin)
				cueRangeBegin = value.Begin;

			if (cueRangeEnd == TimeSpan.Zero
			||	cueRangeEnd > value.End)
			{
				cueRangeEnd = value.End;
			}

			CueRange = new TimeRange(cueRangeBegin, cueRangeEnd);
			OnPropertyChanged();
		}
	}
	/// <summary>
	/// Both are false while playing or continuously seeking, even at a boundary.
	/// </summary>
	public bool IsAtBegin		=> (IsPaused && Position <= TotalRange.Begin);
	public bool IsAtEnd			=> (IsPaused && Position >= TotalRange.End);
	public bool IsPlaying       => _isPlaying;
    public bool IsPaused        => !IsPlaying && !IsContinuouslySeeking;
    public bool IsSeekingForward
    {
        get
        {
            // A positive continuous rate counts as seeking forward; otherwise any forward playback
            // rate other than 1 does.
            if (ContinuousSeekRate is { } rate and > 0f) return true;
            var speed = PlaybackRate;
            return (speed > 0f && speed != 1f);
        }
    }
    public bool IsSeekingBackward
    {
        get
        {
            if (ContinuousSeekRate is { } rate and < 0f) return true;
            var speed = PlaybackRate;
            return (speed < 0f);
        }
    }
    public float Speed
    {
        get
        {
            // A set continuous seek rate takes precedence over PlaybackRate.
            if (ContinuousSeekRate is { } csr) return csr;

            return PlaybackRate;
        }
    }
	/// <summary>
	/// A null or zero rate means the timeline is not seeking.
	/// </summary>
	public bool IsContinuouslySeeking => !_continuousSeekRate.GetValueOrDefault().IsEquivalentToZero();
    public float ContinuousSeekInterval
    {
        get => _continuousSeekInterval;
        set => Notifier.SetProperty(ref _continuousSeekInterval, value);
    }
    public float? ContinuousSeekRate
    {
        get => _continuousSeekRate;
        private set
        {
            using(SyncLock.Lock())
            {
                // The anchor is recorded only when the rate actually changes, so setting the same
                // rate again keeps the original start time and position.
                if (!Notifier.SetProperty(ref _continuousSeekRate, value, out _))
                    return;

                if (value != null)
                {
                    _continuousSeekBeginPosition = _position;
                    _continuousSeekBegin = DateTime.Now;
                }
                else
                {
                    _continuousSeekBeginPosition = null;
                    _continuousSeekBegin = null;
                }
            }

            OnPropertyChanged(nameof(IsSeekingForward));
            OnPropertyChanged(nameof(IsSeekingBackward));
            OnPropertyChanged(nameof(Speed));
            OnPropertyChanged(nameof(IsPaused));
            OnPropertyChanged();
        }
    }
	public bool CanPlay
	{
		get => _canPlay;
		private set
		{
			using(SyncLock.Lock())
			{
				Notifier.SetProperty(ref _canPlay, value);
			}
		}
	}
	public bool CanPause
	{
		get => _canPause;
		private set
		{
			using(SyncLock.Lock())
			{
				Notifier.SetProperty(ref _canPause, value);
			}
		}
	}
	public bool CanSeekForward
    {
        get => _canSeekForward;
        private set
        {
            using(SyncLock.Lock())
            {
                Notifier.SetProperty(ref _canSeekForward, value);
            }
        }
    }
    public bool CanSeekBackward
	{
        get => _canSeekBackward;
		private set
		{
            using(SyncLock.Lock())
            {
                Notifier.SetProperty(ref _canSeekBackward, value);
		    }
		}
	}
	public TimeRange CueRange
	{
		get => _cueRange;
		set
		{
            // The range-change work is started without being awaited; its part before the first
            // await runs before PropertyChanged is raised.
            if (!Notifier.SetProperty(ref _cueRange, value, out var old))
                return;

            // If the cue range end is set, the timeline will
            // end playback and raise the associated event.
            OblaRoRangeChanged(value, old).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            OnPropertyChanged();
        }
	}
	public bool IsEmpty => TotalRange.IsEmpty;
	public bool HasClock { get; }
	public bool IsPositionRestrictedToCueRange
	{
		get => _isPositionRestrictedToCueRange;
		set => Notifier.SetProperty(ref _isPositionRestrictedToCueRange, value);
	}
	public TimeSpan? SeekToOblaRoEnd	{ get; private set; }
	public TimeSpan? SeekToOnPause	{ get; private set; }
	public TimeRange? SetCueRangeOnPause	{ get; private set; }
	/// <summary>
	/// Shared instance with no clock of its own and an empty range.
	/// </summary>
	public static ITimeline Empty { get; } = new Timeline(false, TimeRange.Empty, null);
	#endregion
	#endregion
}
