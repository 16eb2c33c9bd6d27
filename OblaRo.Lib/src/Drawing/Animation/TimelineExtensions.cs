/*
 * Helpers that search a drawing and its descendants for timeline relations, and that wrap a
 * timeline as a source.
 */
using System.Linq;
using OblaRo.Collections;
using OblaRo.Extensions;
using ITimelineSource = OblaRo.Graphics.Animation.ITimelineSource;
using ITimelineTarget = OblaRo.Graphics.Animation.ITimelineTarget;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;

namespace OblaRo.Drawing.Animation;

public static class TimelineExtensions
{
	public static IReadOnlyArray<ITimelineTarget> FindTimelineTargets(this CanvasDrawing drawing)
		=> drawing.FindRelations<ITimelineTarget>(RelationScope.CurrentAndDescendants);
	public static ITimeline FindSourceTimeline(this CanvasDrawing drawing, out ITimelineSource source)
	{
		// Only sources whose timeline has its own clock qualify, and the last match wins. A
		// TimelineProxy is replaced by its Source.
		source = drawing.FindRelations<ITimelineSource>(RelationScope.CurrentAndDescendants, d => d.Timeline?.HasClock ?? false)
						.LastOrDefault();
		if (source?.Timeline is TimelineProxy tp)
			return tp.Source;

		return source?.Timeline;
	}
	public static ITimelineSource ToSource(this ITimeline t) => new TimelineSource(t);
}
