/*
 * A message's quarantine state: none, quarantined, or being reprocessed after quarantine. Zero
 * means none.
 */
using System.Xml.Serialization;
using System.Security.Cryptography;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using JalviBex.AntiVirus.Utils;

namespace JalviBex.AntiVirus.Exchange.Transport {
	internal enum QuarantineStatus
	{
		NONE = 0,
		QUARANTINED = 1,
		QUARANTINE_REPROCESSING = 2
	};
}
