using System.Diagnostics.CodeAnalysis;
using OblaRo.Data;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Animation;

/// <summary>
/// Defines an animation driven by a timeline.
/// </summary>
public abstract class Animation : IAnimation
{
    /// <summary>
    /// Every animation starts with its own timeline, so Timeline is never null.
    /// </summary>
    private ITimeline _timeline = new Timeline();

    /// <inheritdoc/>
    public event EventHandler<ValueChangeEventArgs<TimeSpan>>? TimelinePositionChanged;

    /// <inheritdoc/>
    public event EventHandler? Ended;

    /// <summary>
    /// Called when the position of the timeline changes.
    /// </summary>
    /// <param name="position">The new position of the timeline.</param>
    protected virtual void OnPositionChanged(TimeSpan position)
    {
    }

    /// <summary>
    /// Called when the animation has ended.
    /// </summary>
    protected virtual void OnEnded()
    {
    }

    /// <summary>
    /// Handles a change of the timeline position.
    /// </summary>
    /// <param name="sender">A <see cref="ITimeline"/> instance.</param>
    /// <param name="e">Event data providing information about the invocation of this event.</param>
    private void Timeline_PositionChanged(object? sender, ValueChangeEventArgs<TimeSpan> e)
    {
        // The override runs before outside subscribers, so subclasses update their state before
        // any handler sees the new position.
        OnPositionChanged(e.Value);
        // The original event data is forwarded, but the sender is replaced with this animation.
        TimelinePositionChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Handles the end of the timeline's cue range.
    /// </summary>
    /// <param name="sender">A <see cref="ITimeline"/> instance.</param>
    /// <param name="e">Event data providing information about the invocation of this event.</param>
    private void Timeline_EndCueRange(object? sender, EventArgs e)
    {
        // OnEnded runs before the Ended event fires, so subclasses finish cleaning up before
        // listeners react.
        OnEnded();
        Ended?.Invoke(this, e);
    }

    /// <inheritdoc/>
    public ITimeline Timeline
    {
        get => _timeline;
        private set => _timeline = value;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Animation"/> class.
    /// </summary>
    protected Animation()
    {
        _timeline.PositionChanged += Timeline_PositionChanged;
        _timeline.EndCueRange += Timeline_EndCueRange;
    }
}
