/*
 * Opaque 16-byte value type laid out to match a native C++ class, with no accessible members.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public struct TVideoPacketUnmanaged
{
    private long _data;
}
