namespace OblaRo.Graphics.Geometry;

/// <summary>
/// A geometry bounded by a rectangle (a rectangle, an ellipse, a text boundary).
/// </summary>
public interface IRectangular : IGeometry
{
}

/// <summary>
/// A geometry made of a list of vertices (a polygon, a triangle strip).
/// </summary>
public interface IPolygonal : IGeometry
{
}
