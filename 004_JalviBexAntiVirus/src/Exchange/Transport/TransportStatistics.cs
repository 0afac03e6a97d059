/*
 * Holds transport counters, two 64-bit time values and the last infection name in a packed,
 * sequential, Unicode-marshalled layout, so it can be exchanged with unmanaged code as a single
 * block.
 */
using System.Resources;

using JalviBex.AntiVirus.Exchange.Transport;

namespace JalviBex.AntiVirus.Exchange.Transport
{
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
	public struct TransportStatistics
	{
		public uint NumProcessedMessages;
		public uint NumInfectedMessages;
		public uint NumHighVirusRiskMessages;
		public uint NumMediumVirusRiskMessages;
		public uint NumGraywareMessages;
		public uint NumSuspiciousMessages;
		public uint NumStrippedAttachments;
		public uint NumSpamMessages;
		public uint NumBannedMessages;
		public long LastResetStatistics;
		public long LastInfectionTime;
		/// <summary>
		/// ByValTStr embeds a fixed 128-character inline buffer and keeps one slot for the
		/// terminator, so a longer name is cut to 127 characters when marshalled.
		/// </summary>
		[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst=128)]
		public string LastInfection;
	};
}
