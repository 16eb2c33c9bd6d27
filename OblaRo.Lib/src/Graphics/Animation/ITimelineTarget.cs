namespace OblaRo.Graphics.Animation
{
    /// <summary>
    /// Indicates an object that is hooked up to a timeline.
    /// </summary>
    public interface ITimelineTarget : IHasTimeline
    {
        /// <summary>
        /// Object that is driven by a timeline, which can be attached or replaced through the
        /// setter.
        /// </summary>
        public new ITimeline Timeline { get; set; }
    }
}
