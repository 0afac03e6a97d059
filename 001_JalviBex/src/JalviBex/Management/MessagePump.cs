/*
 * Polls its Session every sPollInterval for changed policies that match the session's handler
 * patterns. Each non-empty batch goes to OnMessage as one posted PolicyChanged message, on the
 * thread that called Run. Run returns at its next wait after Dispose sets the stop event or after
 * the session is disposed.
 */
namespace JalviBex.Management {
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using JalviBex.Common;

	/// <summary>
	/// Delivers the messages of a session: a PolicyChanged message when policies under the session's
	/// configuration handler patterns change. Run() delivers until the session or the pump is closed.
	/// </summary>
	public class MessagePump : IMessagePump {

		public class Factory : IMessagePump.IFactory {
			public static readonly Factory Instance = new Factory();

			public IMessagePump Create(MessagePumpSafeHandle h) { return (IMessagePump)h.Target; }
			public IMessagePump Create(ISession session) { return new MessagePump(session); }
		}

		private static readonly TimeSpan sPollInterval = TimeSpan.FromMilliseconds(200);

		private Session mSession;
		private ManualResetEvent mStop = new ManualResetEvent(false);
		private MessagePumpSafeHandle mHandle;

		public MessagePump(ISession session) {
			// Only the concrete Session is accepted, since Run needs its Closed event and its
			// ChangedPolicies.
			mSession = session as Session;
			if (mSession == null)
				FSMAException.ThrowStatus(FSMAException.Status.INVALID_PARAMETER);
		}

		public Tracer Trace { get; set; }

		public MessagePumpSafeHandle Handle {
			get {
				if (mHandle == null)
					mHandle = new MessagePumpSafeHandle(this);
				return mHandle;
			}
		}

		public event OnMessageDelegate OnMessage;

		public ISession OwnerSession {
			get { return mSession; }
		}

		public void Run() {
			WaitHandle[] stop = new WaitHandle[] { mStop, mSession.Closed };
			// WaitAny returns WaitTimeout only when neither event is set within 200 ms, so each
			// pass of the loop is one poll.
			while (WaitHandle.WaitAny(stop, sPollInterval) == WaitHandle.WaitTimeout) {
				List<IOID> changed;
				try {
					changed = mSession.ChangedPolicies();
				}
				catch (Exception e) {
					if (Trace != null)
						Trace.Trace("MessagePump: reading the policies failed: {0}", e.Message);
					// A failed read is traced and skipped, and polling goes on.
					continue;
				}
				if (changed.Count == 0)
					continue;
				// The message is disposed when the handler returns, so handlers must not keep it
				// or its handle.
				using (Message msg = new Message(FSMAMessageIDs.PolicyChanged, changed)) {
					if (Trace != null)
						msg.Dump(Trace);
					OnMessageDelegate handler = OnMessage;
					if (handler != null)
						handler(msg);
				}
			}
		}

		public void Dispose() {
			mStop.Set();
			if (mHandle != null)
				mHandle.Dispose();
			mHandle = null;
		}
	}

} /* end of namespace JalviBex.Management*/
