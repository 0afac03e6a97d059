/*
 * Serializable pair of inbound spam confidence level and action.
 */
using System;

namespace JalviBex.AntiVirus.Exchange.Transport
{
	[Serializable]
	public class xInboundActionOnSpamMessageTable
	{
		public int InboundSpamConfidenceLevel;
		public int InboundActionOnSpam;
	}
}
