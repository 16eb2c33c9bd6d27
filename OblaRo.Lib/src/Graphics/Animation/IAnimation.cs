namespace OblaRo.Graphics.Animation
{
    /// <summary>
    /// An animation driven by a timeline; it reports the timeline's position and the end of its
    /// cue range.
    /// </summary>
    public interface IAnimation : IHasTimeline
    {
        event EventHandler<ValueChangeEventArgs<TimeSpan>>? TimelinePositionChanged;

        event EventHandler? Ended;
    }
}
