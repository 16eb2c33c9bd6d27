using ITimelineSource = OblaRo.Graphics.Animation.ITimelineSource;
using IHasTimeline = OblaRo.Graphics.Animation.IHasTimeline;
namespace OblaRo.Drawing.Animation;

/// <summary>
/// Wraps a timeline so it can be found as a timeline source.
/// </summary>
public class TimelineSource(ITimeline t) : ITimelineSource, IHasTimeline
{
    public ITimeline Timeline { get; } = t;
}
