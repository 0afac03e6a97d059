/*
 * Declares helpers that pass pairs of struct pointers on to Module1, and a set of opaque value
 * types whose sizes, from 8 to 43 bytes, come from their StructLayout Size. Each block struct
 * names one long field, so any bytes past its first 8 have no named field.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.VisualC;

namespace std
{
    [DebugInfoInPDB, NativeCppClass, MiscellaneousBits(64)]
    internal struct MoveHelper
    {
        /// <summary>
        /// Takes raw pointers, so callers need an unsafe context and must keep both targets fixed
        /// in memory for the call. Both pointers go to Module1.sx unchanged, and nothing is checked
        /// for null here.
        /// </summary>
        [SpecialName]
        public static unsafe void Move(MoveHelper* first, MoveHelper* second)
        {
            Module1.sx(first, second);
        }
    }

    [MiscellaneousBits(64), DebugInfoInPDB, NativeCppClass]
    internal struct SwapHelper
    {
        /// <summary>
        /// Same shape as Move: both pointers are handed to Module1.sy as given, with no null check
        /// or pinning done here.
        /// </summary>
        [SpecialName]
        public static unsafe void Swap(SwapHelper* first, SwapHelper* second)
        {
            Module1.sy(first, second);
        }
    }
}

/// <summary>
/// Size 8 matches the single long field exactly, so the three 8-byte blocks have identical layout
/// and differ only by type.
/// </summary>
[NativeCppClass, MiscellaneousBits(65), DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NativeBlock8A
{
    private long value;
}

[NativeCppClass]
[MiscellaneousBits(65)]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NativeBlock8B
{
    private long value;
}

[DebugInfoInPDB]
[NativeCppClass]
[MiscellaneousBits(65)]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NativeBlock8C
{
    private long value;
}

[MiscellaneousBits(65)]
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass, DebugInfoInPDB]
internal struct NativeBlock16
{
    private long value;
}

/// <summary>
/// From here on Size exceeds the field: 35 bytes gives 8 for the long plus 27 unnamed.
/// UnsafeValueType marks these types as holding an unmanaged buffer.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 35)]
[MiscellaneousBits(65)]
[DebugInfoInPDB]
[UnsafeValueType]
internal struct NativeBlock35A
{
    private long value;
}

[NativeCppClass, MiscellaneousBits(65), DebugInfoInPDB, StructLayout(LayoutKind.Sequential, Size = 36), UnsafeValueType]
internal struct NativeBlock36A
{
    private long value;
}

[NativeCppClass, UnsafeValueType, DebugInfoInPDB, StructLayout(LayoutKind.Sequential, Size = 37), MiscellaneousBits(65)]
internal struct NativeBlock37
{
    private long value;
}

[UnsafeValueType]
[NativeCppClass]
[MiscellaneousBits(65)]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 38)]
internal struct NativeBlock38
{
    private long value;
}

[DebugInfoInPDB]
[MiscellaneousBits(65)]
[StructLayout(LayoutKind.Sequential, Size = 39)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeBlock39
{
    private long value;
}

[UnsafeValueType]
[MiscellaneousBits(65)]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
internal struct NativeBlock40
{
    private long value;
}

[UnsafeValueType]
[NativeCppClass]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 41)]
[MiscellaneousBits(65)]
internal struct NativeBlock41
{
    private long value;
}

[NativeCppClass]
[DebugInfoInPDB]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 42)]
[MiscellaneousBits(65)]
internal struct NativeBlock42
{
    private long value;
}

[MiscellaneousBits(65)]
[StructLayout(LayoutKind.Sequential, Size = 43)]
[DebugInfoInPDB]
[NativeCppClass]
[UnsafeValueType]
internal struct NativeBlock43
{
    private long value;
}
