/*
 * Declares ole32's CoCreateInstance for creating a COM object by class id; with PreserveSig false,
 * a failing HRESULT is thrown as an exception.
 */
using System;
using System.Runtime.InteropServices;

namespace JalviBex.AntiVirus.Utils
{
	internal static class Ole32Methods
	{
		public const uint CLSCTX_LOCAL_SERVER = 0x4;

		[DllImport("ole32.dll", ExactSpelling = true, PreserveSig = false)]
		[return: MarshalAs(UnmanagedType.IUnknown)]
		public static extern object CoCreateInstance(
			[In, MarshalAs(UnmanagedType.LPStruct)] Guid rclsid,
			[MarshalAs(UnmanagedType.IUnknown)] object pUnkOuter,
			uint dwClsContext,
			[In, MarshalAs(UnmanagedType.LPStruct)] Guid riid);
	}
}
