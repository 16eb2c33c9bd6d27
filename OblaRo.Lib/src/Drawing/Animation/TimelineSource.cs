/*
 * Minimal source wrapping a given timeline, as created by ToSource.
 */
using ITimelineSource = OblaRo.Graphics.Animation.ITimelineSource;
using IHasTimeline = OblaRo.Graphics.Animation.IHasTimeline;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;
namespace OblaRo.Drawing.Animation;

public class TimelineSource(ITimeline t) : ITimelineSource, IHasTimeline
{
    public ITimeline Timeline { get; } = t;
}
