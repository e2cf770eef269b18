/*
 * Opaque value types that reserve the exact byte sizes of native C++ classes, so managed code can
 * hold them inline.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace FBExporters
{
    [StructLayout(LayoutKind.Sequential, Size = 136)]
    [NativeCppClass]
    [UnsafeValueType]
    internal struct TFBTrackVideoEncoderParameters
    {
        /// <summary>
        /// The Size attribute, not this field, sets the full 136-byte footprint.
        /// </summary>
        private long _data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 52)]
    [NativeCppClass]
    internal struct TFBv6Monitor
    {
        private int _data;
    }
}
