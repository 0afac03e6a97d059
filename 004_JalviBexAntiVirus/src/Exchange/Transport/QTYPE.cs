/*
 * Reasons a message is quarantined, as passed to the quarantine delegate. Values are spaced by
 * hundreds, banned sits at 410 inside the disallowed range, and zero means unknown.
 */
using System.Xml.Serialization;

using Microsoft.Exchange.Data;
using Microsoft.Exchange.Data.Common;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;

using JalviBex.AntiVirus.Utils;

namespace JalviBex.AntiVirus.Exchange.Transport {
	internal enum QTYPE: int
	{
		QUARANTINE_UNKNOWN    = 0,
		QUARANTINE_SCANFAILURE   = 100,
		QUARANTINE_INFECTED      = 200,
		QUARANTINE_SUSPICIOUS    = 300,
		QUARANTINE_DISALLOWED    = 400,
		QUARANTINE_BANNED        = 410,
		QUARANTINE_SPAM          = 500,
		QUARANTINE_UNSAFE        = 600,
		QUARANTINE_GRAYWARE      = 700
	};
}
