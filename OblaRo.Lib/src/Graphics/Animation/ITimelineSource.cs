/*
 * Marks a timeline source; its Timeline re-declares the inherited getter.
 */
namespace OblaRo.Graphics.Animation
{
    public interface ITimelineSource : IHasTimeline
    {
        public new ITimeline Timeline { get; }
    }
}
