using OblaRo.Spatial;

namespace OblaRo;

/// <summary>
/// Maps points, lengths and areas from one coordinate space to another.
/// </summary>
public interface ITransform
{
    /// <summary>
    /// The transform that maps back.
    /// </summary>
    ITransform Inverse { get; }

    bool IsIdentity { get; }

    /// <summary>
    /// The transform as a 3×3 matrix.
    /// </summary>
    Matrix ToMatrix();

    Point Transform(Point point);

    Point Transform(float x, float y);

    IReadOnlyList<Point> Transform(IReadOnlyList<Point> points);

    Extent Transform(Extent extent);

    Size Transform(Size size);

    /// <summary>
    /// Maps a vertical length, without translation.
    /// </summary>
    float Transform(float points);
}
