/*
 * Struct packed to one byte, so no padding sits between fields, and serializable. szFilespec is
 * marshaled inline as a fixed 260-character ANSI buffer. It holds destination floats, view size,
 * angle, callout count, annotation byte count and 16-bit max and pane coordinates.
 */
using System.Runtime.InteropServices;

namespace OblaRo.Utils;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1), Serializable]
public struct OczPane
{
    public float fDstTop;
    public float fDstLeft;
    public float fDstHeight;
    public float fDstWidth;
    public Int32 iViewHeight;
    public Int32 iViewWidth;
    public Int16 sAngle;
    public Int16 sCallouts;
    public Int32 lAnnBytes;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string szFilespec;
    public UInt16 wLeftMax;
    public UInt16 wTopMax;
    public UInt16 wRightMax;
    public UInt16 wBottomMax;
    public UInt16 wPaneLeft;
    public UInt16 wPaneTop;
}
