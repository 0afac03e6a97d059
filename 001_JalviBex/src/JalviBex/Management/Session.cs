/*
 * Talks to the local management agent on behalf of one module. The constructor finds the agent
 * through the registry and keeps a copy of the module OID, which is passed to the agent as the
 * writer of policies and the sender of messages. Policy reads and writes go through the agent in
 * its stored form. ChangedPolicies filters the agent's changed list by the handler patterns and is
 * polled by MessagePump on its own thread. Dispose sets mClosed, after which calls that check
 * CheckOpen are refused and a running pump stops.
 */
namespace JalviBex.Management {
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using JalviBex.Common;

	/// <summary>
	/// A module's session with the local management agent, found through the agent's installation path.
	/// </summary>
	public class Session : ISession {

		public class Factory : ISession.IFactory {
			public static readonly Factory Instance = new Factory();

			public ISession Create(IOID moduleOid) { return new Session(moduleOid); }
			public ISession Create(SessionSafeHandle h) { return (ISession)h.Target; }
		}

		private IOID mModuleOid;
		private ManagementAgent.Agent mAgent;
		private List<IOID> mPatterns = new List<IOID>();
		private ManualResetEvent mClosed = new ManualResetEvent(false);
		private SessionSafeHandle mHandle;

		public Session(IOID moduleOid) {
			// The agent's path is the Path value under this key of HKEY_LOCAL_MACHINE, read by
			// DynamicLoader; if there is no value, there is no agent, which is reported as
			// CONNECTION_NOT_ESTABLISHED.
			string path = DynamicLoader.GetInstance().FindInstallationPath(@"Software\Data Fellows\JalviBex\Management Agent");
			if (String.IsNullOrEmpty(path))
				FSMAException.ThrowStatus(FSMAException.Status.CONNECTION_NOT_ESTABLISHED);
			mModuleOid = new OID(moduleOid);
			mAgent = new ManagementAgent.Agent(path);
		}

		public SessionSafeHandle Handle {
			get {
				if (mHandle == null)
					mHandle = new SessionSafeHandle(this);
				return mHandle;
			}
		}

		internal WaitHandle Closed {
			get { return mClosed; }
		}

		public IPolicy ReadPolicy(string oid, IPolicy dest) {
			CheckOpen();
			// Passing the string through OID normalizes it, so " .1.3.6 " is looked up as "1.3.6";
			// a malformed OID is rejected before the agent is called.
			ManagementAgent.StoredPolicy stored = mAgent.ReadPolicy(new OID(oid).ToString());
			if (stored == null)
				FSMAException.ThrowStatus(FSMAException.Status.INVALID_PARAMETER);
			// Only a Policy can receive the data; it is loaded with the OID the agent returns and
			// marked as Base.
			Policy p = dest as Policy;
			if (p == null)
				FSMAException.ThrowStatus(FSMAException.Status.INVALID_PARAMETER);
			p.Load(stored.Oid, stored);
			return p;
		}

		public IPolicy ReadPolicy(IOID oid, IPolicy dest) {
			return ReadPolicy(oid.ToString(), dest);
		}

		public IPolicy ReadPolicy(string oid) {
			return ReadPolicy(oid, new Policy());
		}

		public IPolicy ReadPolicy(IOID oid) {
			return ReadPolicy(oid.ToString());
		}

		public void WritePolicy(string oid, Object value) {
			Policy p = new Policy(new OID(oid).ToString());
			Policy source = value as Policy;
			// A Policy value is copied through its stored form. Any other value goes through the
			// Value setter, which on a new untyped policy picks the type from the value, such as
			// DisplayString for a string.
			if (source != null)
				p.Load(source.ToStored());
			else
				p.Value = value;
			WritePolicy(p);
		}

		public void WritePolicy(IOID oid, Object value) {
			WritePolicy(oid.ToString(), value);
		}

		public void WritePolicy(IPolicy policy) {
			WritePolicyGroup(new IPolicy[] { policy });
		}

		public void WritePolicyGroup(IPolicy[] policyGroup) {
			CheckOpen();
			List<ManagementAgent.StoredPolicy> group = new List<ManagementAgent.StoredPolicy>();
			foreach (IPolicy policy in policyGroup) {
				Policy p = policy as Policy;
				// Every policy is checked before the agent is called, so the agent gets the group
				// only if each member is a Policy with an OID.
				if (p == null || String.IsNullOrEmpty(p.OID))
					FSMAException.ThrowStatus(FSMAException.Status.INVALID_PARAMETER);
				group.Add(p.ToStored());
			}
			mAgent.WritePolicies(group, mModuleOid.ToString());
		}

		public void PostMessage(IOID recipient, IMessage msg) {
			PostMessage(recipient, msg, TimeSpan.Zero);
		}

		public void PostMessage(IOID recipient, IMessage msg, TimeSpan timeout) {
			Deliver(recipient, msg, true);
		}

		public void SendMessage(IOID recipient, IMessage msg) {
			SendMessage(recipient, msg, TimeSpan.Zero);
		}

		public void SendMessage(IOID recipient, IMessage msg, TimeSpan timeout) {
			Deliver(recipient, msg, false);
		}

		private void Deliver(IOID recipient, IMessage msg, bool posted) {
			CheckOpen();
			Message m = msg as Message;
			// Sender and IsPosted are filled in only on Message instances; other IMessage types
			// are passed to the agent as they are.
			if (m != null) {
				m.Sender = new OID(mModuleOid);
				m.IsPosted = posted;
			}
			mAgent.Message(mModuleOid.ToString(), recipient.ToString(), msg.ID, posted, msg.Data);
		}

		public void AddConfigurationHandlerPattern(IOID pattern) {
			// Locked because the pump thread reads the patterns in ChangedPolicies.
			lock (mPatterns) {
				mPatterns.Add(new OID(pattern));
			}
		}

		public void ClearConfigurationHandlerPatterns() {
			lock (mPatterns) {
				mPatterns.Clear();
			}
		}

		// the policies changed since the last look that fall under the handler patterns
		internal List<IOID> ChangedPolicies() {
			CheckOpen();
			List<IOID> changed = new List<IOID>();
			foreach (string oid in mAgent.ChangedPolicies()) {
				OID o = new OID(oid);
				lock (mPatterns) {
					// A policy counts when any pattern is a prefix of it: pattern 1.3.6 matches
					// 1.3.6.1.5 but not 1.3.7. With no patterns, the list is always empty.
					if (mPatterns.Exists(p => o.HasPrefix(p)))
						changed.Add(o);
				}
			}
			return changed;
		}

		public void Alert(string sender_name, string sender_oid, uint severity, ushort event_id, int timeout, string reportFile, string[] param) {
			CheckOpen();
			mAgent.Alert(sender_name, sender_oid, severity, event_id, reportFile, param);
		}

		public void Alert(string sender_name, string sender_oid, uint severity, ushort event_id, int timeout, string[] param) {
			Alert(sender_name, sender_oid, severity, event_id, timeout, null, param);
		}

		private void CheckOpen() {
			if (mClosed.WaitOne(0))
				FSMAException.ThrowStatus(FSMAException.Status.CONNECTION_NOT_ESTABLISHED);
		}

		public void Dispose() {
			mClosed.Set();
			if (mHandle != null)
				mHandle.Dispose();
			mHandle = null;
		}
	}

} /* end of namespace JalviBex.Management*/
