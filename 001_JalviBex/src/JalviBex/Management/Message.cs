/*
 * Carries a message ID with optional data and response bytes. The pump builds posted PolicyChanged
 * messages that list the changed policy OIDs, and Session fills in Sender and IsPosted when it
 * delivers one.
 */
namespace JalviBex.Management {
	using System;
	using System.Collections.Generic;
	using JalviBex.Common;

	/// <summary>
	/// A management framework message: sent or posted through a session, delivered by a message pump.
	/// </summary>
	public class Message : IMessage {

		public class Factory : IMessage.IFactory {
			public static readonly Factory Instance = new Factory();

			public IMessage Create(uint msgId) { return new Message(msgId); }
			/// <summary>
			/// Returns the message the handle wraps, not a copy.
			/// </summary>
			public IMessage Create(MessageSafeHandle handle) { return (IMessage)handle.Target; }
		}

		private uint mId;
		private MessageSafeHandle mHandle;
		private List<IOID> mChangedPolicies = new List<IOID>();

		public Message(uint msgId) {
			mId = msgId;
		}

		/// <summary>
		/// Only this constructor sets IsPosted and the changed policies; MessagePump uses it for
		/// PolicyChanged messages.
		/// </summary>
		internal Message(uint msgId, IEnumerable<IOID> changedPolicies) : this(msgId) {
			mChangedPolicies.AddRange(changedPolicies);
			IsPosted = true;
		}

		public MessageSafeHandle Handle {
			// Created on first use and reused until Dispose frees it.
			get {
				if (mHandle == null)
					mHandle = new MessageSafeHandle(this);
				return mHandle;
			}
		}

		public uint ID { get { return mId; } }
		public IOID Sender { get; internal set; }
		public bool IsPosted { get; internal set; }
		public byte[] Data { get; set; }
		public byte[] Response { get; set; }

		public IEnumerable<IOID> ChangedPolicies {
			get { return mChangedPolicies; }
		}

		public void Dump(Tracer tracer) {
			tracer.Trace("Message 0x{0:X8} from {1}, {2}, {3} data bytes, {4} response bytes, changed policies: {5}",
				mId, Sender, IsPosted ? "posted" : "sent", (Data == null) ? 0 : Data.Length, (Response == null) ? 0 : Response.Length,
				String.Join(" ", mChangedPolicies));
		}

		public void Dispose() {
			if (mHandle != null)
				mHandle.Dispose();
			mHandle = null;
		}
	}

} /* end of namespace JalviBex.Management*/
