/*
 * Connects one module to the management framework through the injected factories. Start tries open
 * once; if that fails, a background thread retries until open succeeds or Dispose is called. A
 * successful open creates the session for the module OID, registers each watched OID as a
 * configuration handler pattern, and starts a background thread running the message pump, whose
 * messages reach OnMessage on that thread. OnSession is raised after a session opens and again
 * after Dispose closes it. mLock keeps a retry attempt and Dispose from running at the same time.
 */
namespace JalviBex.Management {
	using System;
	using System.Threading;
	using JalviBex.Common;

	/// <summary>
	/// A module's link to the management framework: opens the session for the module OID, registers
	/// the OIDs to watch, runs the message pump and tells when the session is up or gone.
	/// </summary>
	public class FSMAProvider : IDisposable {

		public delegate void OnSessionDelegate();

		public event OnMessageDelegate OnMessage;
		public event OnSessionDelegate OnSession;

		private IOID.IFactory mOidFactory;
		private ISession.IFactory mSessionFactory;
		private IMessagePump.IFactory mMsgPumpFactory;
		private string mOid;
		private string[] mOids2ch;
		private Tracer mTrace;
		private msclr.SessionHandle mSession = new msclr.SessionHandle();
		private msclr.MessagePumpHandle mMsgPump = new msclr.MessagePumpHandle();
		private Thread mPumpThread;
		private ManualResetEvent mDisposed = new ManualResetEvent(false);
		private object mLock = new object();

		public FSMAProvider(IOID.IFactory oidFactory, ISession.IFactory sessionFactory, IMessagePump.IFactory msgPumpFactory, string oid, string[] oids2ch, Tracer t) {
			mOidFactory = oidFactory;
			mSessionFactory = sessionFactory;
			mMsgPumpFactory = msgPumpFactory;
			mOid = oid;
			mOids2ch = oids2ch;
			mTrace = t;
		}

		public ISession FSMASession {
			get { return mSession.get(); }
		}

		// while the agent is not there, the session is opened again every few seconds until it is up
		public void Start() {
			if (!open()) {
				Thread retry = new Thread(new ThreadStart(retryOpen));
				retry.IsBackground = true;
				retry.Start();
			}
		}

		private void retryOpen() {
			// WaitOne returns true once Dispose sets mDisposed, which ends the loop; otherwise it
			// times out after 5000 ms and another attempt is made.
			while (!mDisposed.WaitOne(RetryInterval)) {
				lock (mLock) {
					// Checked again under the lock because Dispose may set mDisposed while this
					// thread waits for the lock; without this check, a session could be opened
					// after Dispose.
					if (mDisposed.WaitOne(0) || open())
						return;
				}
			}
		}

		private const int RetryInterval = 5000;

		private bool open() {
			try {
				ISession session;
				using (msclr.OidHandle moduleOid = new msclr.OidHandle(mOidFactory.Create(mOid))) {
					session = mSessionFactory.Create(moduleOid.get());
				}
				mSession.reset(session);
				// Patterns are added before the pump starts, so the first poll already filters by
				// them.
				if (mOids2ch != null) {
					foreach (string oid in mOids2ch) {
						using (msclr.OidHandle pattern = new msclr.OidHandle(mOidFactory.Create(oid))) {
							session.AddConfigurationHandlerPattern(pattern.get());
						}
					}
				}
				IMessagePump pump = mMsgPumpFactory.Create(session);
				pump.Trace = mTrace;
				pump.OnMessage += new OnMessageDelegate(onPumpMessage);
				mMsgPump.reset(pump);
				mPumpThread = new Thread(new ThreadStart(runPump));
				mPumpThread.IsBackground = true;
				mPumpThread.Start();
			}
			catch (Exception e) {
				trace("FSMAProvider.Start({0}) failed: {1}", mOid, e.Message);
				// On any failure both handles are reset, so no half-built session or pump is kept
				// and retryOpen can try again.
				mMsgPump.reset();
				mSession.reset();
				return false;
			}
			trace("FSMAProvider: session {0} is open", mOid);
			raiseOnSession();
			return true;
		}

		private void runPump() {
			try {
				mMsgPump.get().Run();
			}
			catch (Exception e) {
				trace("FSMAProvider: message pump failed: {0}", e.Message);
			}
		}

		private void onPumpMessage(IMessage msg) {
			// Copied to a local so that an unsubscribe between the null check and the call cannot
			// make the call fail.
			OnMessageDelegate handler = OnMessage;
			if (handler != null)
				handler(msg);
		}

		private void raiseOnSession() {
			OnSessionDelegate handler = OnSession;
			if (handler != null)
				handler();
		}

		private void trace(string format, params object[] args) {
			if (mTrace != null)
				mTrace.Trace(format, args);
		}

		public void Dispose() {
			// Set before taking the lock, so a retry thread waiting for the lock sees it and gives
			// up.
			mDisposed.Set();
			lock (mLock) {
				if (mSession.get() == null)
					return;
				mSession.reset();
				// The session is reset before the join; MessagePump.Run returns once its session's
				// Closed event or its own stop event is set.
				if (mPumpThread != null)
					mPumpThread.Join();
				mPumpThread = null;
				mMsgPump.reset();
			}
			trace("FSMAProvider: session {0} is closed", mOid);
			raiseOnSession();
		}
	}

} /* end of namespace JalviBex.Management*/
