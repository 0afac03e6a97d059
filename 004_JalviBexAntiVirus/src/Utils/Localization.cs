/*
 * Holds the user-visible strings as static fields that stay null until init assigns the English
 * texts, so init must run before any field is read. Calling it again just reassigns the same
 * values.
 */
namespace JalviBex.AntiVirus.Utils
{
	/// <summary>
	/// Localized strings used in scan results, warnings, reports and replacement files
	/// </summary>
	public static class Localization
	{
		public static string szActionDisinfected;
		public static string szActionRemoved;
		public static string szActionStopped;
		public static string szMessage;
		public static string szMessageBody;
		public static string szNestLevelExceeded;
		/// <summary>
		/// Written in reports where no value applies, such as a missing quarantine id.
		/// </summary>
		public static string szNone;
		public static string szNotAvailable;
		public static string szScanAborted;
		public static string szScanFailed;
		public static string szScanSuccess;
		public static string szScanningError;
		public static string szSettingOff;
		public static string szSettingOn;
		public static string szSuspicious;
		public static string szUnallowedContent;
		public static string szUnknown;
		public static string szUnknownRecipient;
		public static string szUnknownSender;

		/// <summary>
		/// Assigns every field declared above; the fields stay writable, so values set afterwards
		/// replace these defaults.
		/// </summary>
		public static void init()
		{
			szActionDisinfected = "Disinfected";
			szActionRemoved = "Removed";
			szActionStopped = "Stopped";
			szMessage = "Message";
			szMessageBody = "Message Body";
			szNestLevelExceeded = "Exceeded maximum nested messages level";
			szNone = "None";
			szNotAvailable = "N/A";
			szScanAborted = "Aborted";
			szScanFailed = "Failed";
			szScanSuccess = "Completed";
			szScanningError = "Scanning error";
			szSettingOff = "Off";
			szSettingOn = "On";
			szSuspicious = "Suspicious";
			szUnallowedContent = "Unallowed";
			szUnknown = "Unknown";
			szUnknownRecipient = "Unknown Recipient";
			szUnknownSender = "Unknown Sender";
		}
	}
}
