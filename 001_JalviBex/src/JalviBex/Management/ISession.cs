/*
 * Contract for a session bound to a module OID. It reads and writes policies by OID string, by
 * IOID or as whole policy objects. It sends or posts messages to recipient OIDs, with optional
 * timeouts, registers OID patterns for configuration handlers and raises alerts.
 */
namespace JalviBex.Management {
	using System;

	public interface ISession : IDisposable {

		public interface IFactory {
			ISession Create(IOID moduleOid);
			ISession Create(SessionSafeHandle h);
		}

		SessionSafeHandle Handle { get; }

		IPolicy ReadPolicy(string oid, IPolicy dest);
		IPolicy ReadPolicy(IOID oid, IPolicy dest);
		IPolicy ReadPolicy(string oid);
		IPolicy ReadPolicy(IOID oid);
		void WritePolicy(string oid, Object value);
		void WritePolicy(IOID oid, Object value);
		void WritePolicy(IPolicy policy);
		void WritePolicyGroup(IPolicy[] policyGroup);
		void PostMessage(IOID recipient, IMessage msg);
		void PostMessage(IOID recipient, IMessage msg, TimeSpan timeout);
		void SendMessage(IOID recipient, IMessage msg);
		void SendMessage(IOID recipient, IMessage msg, TimeSpan timeout);
		void AddConfigurationHandlerPattern(IOID pattern);
		void ClearConfigurationHandlerPatterns();

		/// <summary>
		/// The two Alert overloads differ only in the reportFile argument.
		/// </summary>
		void Alert(string sender_name, string sender_oid, uint severity, ushort event_id, int timeout, string reportFile, string[] param);
		void Alert(string sender_name, string sender_oid, uint severity, ushort event_id, int timeout, string[] param);
	}

} /* end of namespace JalviBex.Management*/
