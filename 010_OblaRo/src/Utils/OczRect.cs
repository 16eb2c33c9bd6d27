using System.Runtime.InteropServices;

namespace OblaRo.Utils;

/// <summary>
/// A rectangle as the annotation file stores it: its edges in pixels. Field order and widths fix
/// the layout; do not reorder.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct OczRect
{
    public Int32 left;
    public Int32 top;
    public Int32 right;
    public Int32 bottom;
}
