using OblaRo.Extensions;

namespace OblaRo.Graphics.Geometry;

/// <summary>Shared geometry extensions</summary>
public static class GeometryExtensions
{
    /// <summary>
    ///     Converts the points to a compact string summary.
    /// </summary>
    /// <param name="source">The source to act on.</param>
    /// <param name="maxCount">The maximum number of points to show.</param>
    /// <returns>The points as a compact string format.</returns>
    public static string ToPointsString(this IGeometry source, int maxCount = 2)
    {
        var points = source.Points;
        if (points.Count == 0)
        {
            // The type name shown is the runtime type of the shape, for example "{Empty Polygon}".
            return $"{{Empty {source.GetType().Name}}}";
        }

        var list = new List<string>();
        list.AddRange(points.Take(maxCount).Select(p => $"{p.X.ToStringInvariant("0.###")},{p.Y.ToStringInvariant("0.###")}"));
        
        // The last point is always shown. An ellipsis is added only when points are skipped: 3
        // points with a limit of 2 show all three, and 10 points show the first two, "…" and the
        // last.
        if (points.Count > maxCount)
        {
            if (points.Count > maxCount + 1)
            {
                list.Add("…");
            }
            var p = points.LastOrDefault();
            list.Add($"{p.X.ToStringInvariant("0.###")},{p.Y.ToStringInvariant("0.###")}");
        }

        return $"{{{string.Join(" ", list)}}}";
    }
}
