/*
 * Sequential, serializable struct of four OczRect rectangles, an angle, an annotation id and byte
 * count, unused fields and flags; sequential layout keeps declaration order, so reordering fields
 * changes the memory layout.
 */
using System.Runtime.InteropServices;

namespace OblaRo.Utils;

[StructLayout(LayoutKind.Sequential), Serializable]
public struct OczCallout
{
    public OczRect rcRubberBand;
    public OczRect rcDstRect;
    public OczRect rcMax;
    public OczRect rcPosition;
    public Int16 sAngle;
    public UInt16 wAnnId;
    public Int32 lAnnBytes;
    public UInt32 dwUnused1;
    public UInt32 dwUnused2;
    public UInt16 wUnused1;
    public UInt16 wFlags;
}
