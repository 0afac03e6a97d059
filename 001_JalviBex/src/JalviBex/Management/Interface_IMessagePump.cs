/*
 * Contract for a message pump tied to an owning ISession, exposing an OnMessage event for IMessage
 * handlers, a Run method and a settable Tracer.
 */
namespace JalviBex.Management {
	using System;

	public delegate void OnMessageDelegate(IMessage msg);
	public interface IMessagePump: IDisposable {

		public interface IFactory {
			IMessagePump Create(MessagePumpSafeHandle h);
			IMessagePump Create(ISession session);
		}

		JalviBex.Common.Tracer Trace { get; set; }
		MessagePumpSafeHandle Handle { get; }
		event OnMessageDelegate OnMessage;
		ISession OwnerSession { get; }
		void Run();
	}

} /* end of namespace JalviBex.Management*/
