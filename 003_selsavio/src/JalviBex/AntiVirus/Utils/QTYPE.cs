/*
 * Quarantine reason codes, plus the two records that describe a quarantined mail and a single
 * quarantined attachment; both records carry a reason, its details, a storage path and a metaData
 * string.
 */
namespace JalviBex.AntiVirus.Utils
{
	internal enum QTYPE : int
	{
		QUARANTINE_UNKNOWN       = 0,
		QUARANTINE_SCANFAILURE   = 100,
		QUARANTINE_INFECTED      = 200,
		QUARANTINE_SUSPICIOUS    = 300,
		QUARANTINE_DISALLOWED    = 400,
		/// <summary>
		/// BANNED sits at 410, between DISALLOWED (400) and SPAM (500), so it breaks the even
		/// hundreds steps.
		/// </summary>
		QUARANTINE_BANNED        = 410,
		QUARANTINE_SPAM          = 500,
		QUARANTINE_UNSAFE        = 600,
		QUARANTINE_GRAYWARE      = 700
	};

	public struct FQM_QUARANTINE_MAIL_INFO
	{
		public string objectId;
		public string serverAddress;
		public string senderHostName;
		public string senderHostIp;
		public string sender;
		public string recipients;
		public string subject;
		public int    reason;
		public int    messageSize;
		public string reasonDetails;
		public string storagePath;
		public string metaData;
	};

	public struct FQM_QUARANTINE_ATTACHMENT_INFO
	{
		public string objectId;
		public int    reason;
		public string reasonDetails;
		public int    attachmentSize;
		public string storagePath;
		public string sender;
		public string recipients;
		public string subject;
		public string mailbox;
		public string parentFolder;
		public string metaData;
	};
}
