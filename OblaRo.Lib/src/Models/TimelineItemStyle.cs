/*
 * Rounded or squared look for timeline items, as ITimelineSceneInfo.Style returns.
 */
namespace OblaRo.Models;

public enum TimelineItemStyle
{
    Rounded,
    Squared,
}
