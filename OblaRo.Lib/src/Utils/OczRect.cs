using System.Runtime.InteropServices;
using OblaRo.Spatial;

namespace OblaRo.Utils;

/// <summary>
/// A rectangle as stored in the file: left, top, right and bottom edges in pixels. Field order and
/// widths fix the layout; do not reorder.
/// </summary>
[StructLayout(LayoutKind.Sequential), Serializable]
public struct OczRect
{
    public Int32 left;
    public Int32 top;
    public Int32 right;
    public Int32 bottom;

    /// <summary>
    /// The same rectangle as an extent: left 10, top 20, right 110 and bottom 70 give x 10, y 20,
    /// width 100 and height 50.
    /// </summary>
    public Extent ToExtent() => new Extent(left, top, right - left, bottom - top);
}
