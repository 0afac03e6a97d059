/*
 * Declares a 72-byte opaque value type whose only named field covers its first 8 bytes.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualC;

[StructLayout(LayoutKind.Sequential, Size = 72)]
[DebugInfoInPDB, MiscellaneousBits(65), NativeCppClass]
internal struct DelayLoadInfo
{
	private long value;

}
