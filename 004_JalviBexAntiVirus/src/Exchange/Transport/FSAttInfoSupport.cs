global using JalviBex.AntiVirus.Exchange.Transport;


namespace JalviBex.AntiVirus.Utils
{
	internal static partial class FSAttInfoSupport
	{
		/// <summary>
		/// This function detects if the scanned attachment is replacement for infected attachment
		/// </summary>
		internal static bool IsItVirusInfoFile(FSItemScanner sc, ref JalviBex.AntiVirus.Exchange.Transport.AttInfoProperties res, ref QTYPE qtype)
		{
			AttInfoProperties info = null;
			bool bResult = IsItVirusInfoFile(sc.Name, null, sc.getReadStream(), ref info, ref qtype);
			res = (info != null) ? new JalviBex.AntiVirus.Exchange.Transport.AttInfoProperties(info.Name, info.Size, info.ThreatType, info.Threat, info.Server, info.Qid, info.Creator) : null;
			return bResult;
		}
	}
}
