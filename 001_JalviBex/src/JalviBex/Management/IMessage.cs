/*
 * Contracts for a message that ISession posts or sends: a disposable handle wrapper carrying an
 * ID, a sender OID, payload and response bytes, and changed policy OIDs.
 */
namespace JalviBex.Management {
	using System;
	using System.Runtime.InteropServices;
	using System.Collections.Generic;

	public interface IMessage : JalviBex.Common.ITraceable, IDisposable {

		public interface IFactory {
			IMessage Create(uint msgId);
			IMessage Create(MessageSafeHandle handle);
		}

		MessageSafeHandle Handle { get; }
		uint ID { get; }
		IOID Sender { get; }
		/// <summary>
		/// MarshalAs U1 marshals the flag as a one-byte boolean.
		/// </summary>
		bool IsPosted { [return: MarshalAs(UnmanagedType.U1)] get; }

		byte[] Data { get; set; }
		byte[] Response { get; set; }

		IEnumerable<IOID> ChangedPolicies { get; }

	}

} /* end of namespace JalviBex.Management*/
