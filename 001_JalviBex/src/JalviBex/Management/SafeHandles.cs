/*
 * Wraps a managed object in a GCHandle whose pointer serves as the handle value. The object stays
 * reachable while the handle is open, and a factory can turn the handle back into the object
 * through Target. Closing or finalizing the handle frees the GCHandle, after which Target fails.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace JalviBex.Management {

	/// <summary>
	/// Handle of a management framework object, to pass it on and to wrap it again with its factory.
	/// </summary>
	public abstract class FSMASafeHandle : SafeHandleZeroOrMinusOneIsInvalid {

		protected FSMASafeHandle(object target) : base(true) {
			SetHandle(GCHandle.ToIntPtr(GCHandle.Alloc(target)));
		}

		internal object Target {
			get {
				// A closed handle is rejected with INVALID_PARAMETER before its freed GCHandle is
				// used.
				if (IsInvalid || IsClosed)
					FSMAException.ThrowStatus(FSMAException.Status.INVALID_PARAMETER);
				return GCHandle.FromIntPtr(handle).Target;
			}
		}

		protected override bool ReleaseHandle() {
			GCHandle.FromIntPtr(handle).Free();
			return true;
		}
	}

	public sealed class PolicySafeHandle : FSMASafeHandle {
		internal PolicySafeHandle(object target) : base(target) { }
	}

	public sealed class SessionSafeHandle : FSMASafeHandle {
		internal SessionSafeHandle(object target) : base(target) { }
	}

	public sealed class MessagePumpSafeHandle : FSMASafeHandle {
		internal MessagePumpSafeHandle(object target) : base(target) { }
	}

	public sealed class MessageSafeHandle : FSMASafeHandle {
		internal MessageSafeHandle(object target) : base(target) { }
	}

}
