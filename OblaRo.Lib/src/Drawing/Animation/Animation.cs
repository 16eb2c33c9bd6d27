/*
 * Base for animations driven by a timeline. When a timeline is assigned, the old one is unhooked
 * and the new one's position and end-cue events are hooked. Each event runs the OnPositionChanged
 * or OnEnded override before this class raises its own TimelinePositionChanged or Ended event.
 * Hooking happens only in the Timeline setter.
 */
using OblaRo.Services;
using System;
using ITimelineTarget = OblaRo.Graphics.Animation.ITimelineTarget;
using IHasTimeline = OblaRo.Graphics.Animation.IHasTimeline;
using IAnimation = OblaRo.Graphics.Animation.IAnimation;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;

namespace OblaRo.Drawing.Animation;

public abstract class Animation : ObservableObject, IAnimation, ITimelineTarget, IHasTimeline
{
	public event EventHandler<ValueChangeEventArgs<TimeSpan>> TimelinePositionChanged;
	public event EventHandler Ended;


	protected virtual void BindTimeline(ITimeline timeline)
	{
		// Empty timelines are neither hooked nor unhooked. The two methods stay paired only while
		// IsEmpty keeps the same value for a bound timeline.
		if (!timeline.IsEmpty)
		{
			timeline.PositionChanged += Timeline_PositionChanged;
			timeline.EndCueRange += Timeline_EndCueRange;

			// update immediately
			OnPositionChanged(timeline.Position);
			// A newly bound timeline sends no event of its own, so one is raised here with the
			// current position and TimeSpan.Zero.
			TimelinePositionChanged?.Invoke(this, new(timeline.Position, TimeSpan.Zero));
		}
	}

	protected virtual void UnbindTimeline(ITimeline timeline)
	{
		if (!timeline.IsEmpty)
		{
			timeline.PositionChanged -= Timeline_PositionChanged;
			timeline.EndCueRange -= Timeline_EndCueRange;
		}
	}

	protected virtual void OnPositionChanged(TimeSpan position)
	{ }

	protected virtual void OnEnded()
	{ }



	private void Timeline_PositionChanged(object sender, ValueChangeEventArgs<TimeSpan> e)
	{
		OnPositionChanged(e.Value);
		TimelinePositionChanged?.Invoke(this, e);
	}

	private void Timeline_EndCueRange(object sender, EventArgs e)
	{
		OnEnded();
		Ended?.Invoke(this, e);
	}

	private ITimeline _timeline = new Timeline();
	public ITimeline Timeline
	{
		get => _timeline;
		set
		{
			// When SetProperty reports no change, nothing is rebound or notified. Otherwise
			// oldTimeline holds the replaced timeline so its handlers can be removed before the
			// new one is hooked.
			if (!Notifier.SetProperty(ref _timeline, value, out var oldTimeline))
				return;

			if (oldTimeline != null)
				UnbindTimeline(oldTimeline);

			if (value is not null)
				BindTimeline(value);

			OnPropertyChanged(nameof(Timeline));
		}
	}
}
