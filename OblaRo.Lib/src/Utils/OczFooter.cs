/*
 * Sequential struct holding two 32-bit and two 16-bit fields, 12 bytes of data.
 */
using System.Runtime.InteropServices;

namespace OblaRo.Utils;

[StructLayout(LayoutKind.Sequential)]
public struct OczFooter
{
    public UInt32 unused1;
    public UInt32 unused2;
    public UInt16 unused3;
    public UInt16 unused4;
}
