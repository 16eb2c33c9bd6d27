/*
 * Sequential struct whose field order sets its memory layout: version, screen size, window
 * rectangle, split screen as a 32-bit int, control version, footer size and flags.
 */
using System.Runtime.InteropServices;

namespace OblaRo.Utils;

[StructLayout(LayoutKind.Sequential)]
public struct OczHeader
{
    public Int32 lVersion;
    public Int32 sScreenWidth;
    public Int32 sScreenHeight;
    public OczRect rcWindow;
    public Int32 bSplitScreen;
    public UInt32 dwCtrlVersion;
    public UInt32 dwUnused1;
    public UInt16 wFooterSize;
    public UInt16 wFlags;
}
