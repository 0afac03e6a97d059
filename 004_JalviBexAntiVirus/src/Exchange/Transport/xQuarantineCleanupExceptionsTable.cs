/*
 * Serializable quarantine cleanup exception: active flag, category, retention period, cleanup
 * interval.
 */
using System;

namespace JalviBex.AntiVirus.Exchange.Transport
{
	[Serializable]
	public class xQuarantineCleanupExceptionsTable
	{
		public int QCEActive;
		public int QCECategory;
		public int QCERetentionPeriod;
		public int QCECleanupInterval;
	}
}
