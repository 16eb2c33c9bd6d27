/*
 * Helpers that find timeline targets and the clock-driving timeline source among a drawing's
 * relations, and that wrap a bare timeline as a source.
 */
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Graphics.Animation;

public static class TimelineExtensions
{
    public static IReadOnlyArray<ITimelineTarget> FindTimelineTargets(this IDrawing drawing) => drawing.FindRelations<ITimelineTarget>(RelationScope.All);
    /// <summary>
    /// Picks the last related source whose timeline has its own clock, sets source to it or to
    /// null, and returns that source's timeline.
    /// </summary>
    public static ITimeline? FindSourceTimeline(this IDrawing drawing, out ITimelineSource? source) =>
        (source = drawing.FindRelations<ITimelineSource>(
            predicate: d => d.Timeline?.HasClock ?? false).LastOrDefault())?.Timeline;

    public static ITimelineSource ToSource(this ITimeline t) => new TimelineSource(t);
}

public class TimelineSource(ITimeline t) : ITimelineSource
{
    public ITimeline Timeline { get; } = t;
}
