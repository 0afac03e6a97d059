/*
 * Classifies a message's direction as internal, inbound or outbound, with zero meaning internal.
 */
using Microsoft.Exchange.Data.Transport;

namespace JalviBex.AntiVirus.Exchange.Transport
{
	public enum FSMessageType: int
	{
		internalMessage = 0,
		inboundMessage  = 1,
		outboundMessage = 2
	};
}
