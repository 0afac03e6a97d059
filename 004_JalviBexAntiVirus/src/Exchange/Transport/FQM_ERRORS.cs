/*
 * Unsigned 32-bit result codes used in mail processing. 0x80040330 and the values from 0x80040336
 * up name scan verdicts such as infected, spam or grayware. 0x80040331 through 0x80040335 name
 * delivery, quarantine, storage, metadata and internal failures.
 */
using System;
using Microsoft.Exchange.Data.Transport;

namespace JalviBex.AntiVirus.Exchange.Transport {

	/// <summary>
	/// Each value is const, so it is copied into calling code at compile time, and changing one
	/// means rebuilding every user.
	/// </summary>
	public struct FQM_ERRORS
	{
		public const UInt32 E_MAIL_SCANNING_FAILED   = 0x80040330u;
		public const UInt32 E_MAIL_INFECTED          = 0x80040336u;
		public const UInt32 E_MAIL_SUSPICIOUS        = 0x80040337u;
		public const UInt32 E_MAIL_DISSALOWED        = 0x80040338u;
		public const UInt32 E_MAIL_SPAM              = 0x80040339u;
		public const UInt32 E_MAIL_UNSAFE            = 0x80040340u;
		public const UInt32 E_MAIL_BANNED            = 0x80040341u;
		public const UInt32 E_MAIL_GRAYWARE          = 0x80040342u;

		public const UInt32 E_MAIL_DELIVERY_FAILED   = 0x80040331u;
		public const UInt32 E_MAIL_TOBE_QUARANTINED  = 0x80040332u;
		public const UInt32 E_MAIL_NOTIN_STORAGE     = 0x80040333u;
		public const UInt32 E_MAIL_BROKEN_METAINFO   = 0x80040334u;
		public const UInt32 E_MAIL_INTERNAL_ERROR    = 0x80040335u;
	}
}
