using OblaRo.Spatial;
using WpfMatrix = System.Windows.Media.Matrix;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;
using MatrixTransform = System.Windows.Media.MatrixTransform;
using Transform = System.Windows.Media.Transform;

namespace OblaRo.Extensions;

/// <summary>
/// Conversions between the core's geometry, colours, brushes and text formats and WPF's. This
/// part holds the geometry: rectangles, points and transforms.
/// </summary>
public static partial class WpfExtensions
{
    /// <summary>
    /// An empty WPF rectangle (infinite position, negative size) gives the default extent.
    /// </summary>
    public static Extent ToExtent(this WpfRect rect) =>
        rect.IsEmpty
            ? default
            : new Extent((float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height);

    public static WpfRect ToRect(this Extent extent) =>
        new(extent.X, extent.Y, extent.Width, extent.Height);

    public static Point ToOblaRoPoint(this WpfPoint point) => new((float)point.X, (float)point.Y);

    public static WpfPoint ToWpfPoint(this Point point) => new(point.X, point.Y);

    public static Size ToOblaRoSize(this WpfSize size) => new((float)size.Width, (float)size.Height);

    public static WpfSize ToWpfSize(this Size size) => new(size.Width, size.Height);

    /// <summary>
    /// The core's matrices keep their columns as (x, y, 1) coefficient triples; the first two
    /// columns are WPF's M11/M12 and M21/M22 and the third holds the offsets.
    /// </summary>
    public static WpfMatrix ToWpfMatrix(this ITransformationMatrix matrix)
    {
        var m = matrix.ToMatrix().ToColumnMajorArray();
        return new WpfMatrix(m[0], m[1], m[3], m[4], m[6], m[7]);
    }

    /// <summary>
    /// The identity gives WPF's shared identity transform; any other matrix a frozen
    /// <see cref="MatrixTransform"/>.
    /// </summary>
    public static Transform ToWpfTransform(this ITransformationMatrix matrix)
    {
        if (matrix.IsIdentity)
            return Transform.Identity;

        var transform = new MatrixTransform(matrix.ToWpfMatrix());
        transform.Freeze();
        return transform;
    }
}
