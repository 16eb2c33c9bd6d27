/*
 * Read-only view of an axis-aligned box: its four edges, corner and center points, size, extent
 * and an emptiness flag.
 */
namespace OblaRo.Spatial;

public interface IBounded
{
    float Top  { get; }
    float Bottom  { get; }
    float Left  { get; }
    float Right  { get; }
    Size Size  { get; }
    Point Center  { get; }
    Point TopLeft  { get; }
    Point TopRight  { get; }
    Point BottomLeft  { get; }
    Point BottomRight  { get; }
    Extent Bounds  { get; }
    bool  IsEmpty  { get; }
}
