using Microsoft.Win32;
using JalviBex.Common;

namespace JalviBex.Management
{
	/// <summary>
	/// Helpers for building message ids.
	/// </summary>
	public class MessageIDUtils
	{
		/// <summary>
		/// Creates a message id based on parameters
		/// </summary>
		/// <param name="priority">priority</param>
		/// <param name="customer">customer type</param>
		/// <param name="facility">facility</param>
		/// <param name="messageID">message id</param>
		/// <returns>the message id</returns>
		public static uint MakeMessageID(MessagePriority priority, CustomerType customer, uint facility, uint messageID)
		{
			uint messageIDTemp = messageID + (facility << 16) + ((uint)customer << 26) + ((uint)priority << 28);
			return messageIDTemp;
		}

		/// <summary>
		/// message priority levels
		/// </summary>
		public enum MessagePriority
		{
			System = 0
			,High = 1
			,Normal = 2
			,Low = 3
		};

		/// <summary>
		/// Customer types
		/// </summary>
		public enum CustomerType
		{
			User = 0
			,FSMA = 1
		};
	}

	/// <summary>
	/// Management framework message ID definations
	/// </summary>
	public class FSMAMessageIDs
	{
		public static readonly uint Invalid                        = 0x24000000;
		public static readonly uint GetVersion                     = 0x04000001;
		public static readonly uint Ping                           = 0x04000002;
		public static readonly uint QueryEndSession                = 0x04000003;
		public static readonly uint EndSession                     = 0x04000004;
		public static readonly uint XMLRequest                     = 0x24110005;
		public static readonly uint XMLResponse                    = 0x24110006;
		public static readonly uint CheclLicenceStatus             = 0x24120007;
		public static readonly uint PolicyChanged                  = 0x24030007;
	}

	/// <summary>
	/// Management E-mail handler message id defines
	/// </summary>
	public class FAMEHMessageIDs
	{
		public static readonly uint SendAlertW                     = 0x24060000;
		public static readonly uint SendMeTrap                     = 0x24060001;
		public static readonly uint RegisterMe                     = 0x24060002;
		public static readonly uint UnregisterMe                   = 0x24060003;
		public static readonly uint MeGetVersion                   = 0x24060004;
		public static readonly uint RegisterAlertDisplay           = 0x24060005;
		public static readonly uint UnregisterAlertDisplay         = 0x24060006;
		public static readonly uint DisplayAlert                   = 0x24060007;
		public static readonly uint TrapSent                       = 0x24060064;
	}
	/// <summary>
	/// Management e-mail handler alert definations
	/// </summary>
	public class AlertSeverity
	{
		/// <summary>
		///  report categories
		/// </summary>
		public static readonly uint REPORT_INFO                    = 0x00000001;
		public static readonly uint REPORT_WARN                    = 0x00000002;
		public static readonly uint REPORT_ERR                     = 0x00000003;
		public static readonly uint REPORT_FERR                    = 0x00000004;
		public static readonly uint REPORT_SECR                    = 0x00000005;
	}
	/// <summary>
	/// Summary description for DllLoader.
	/// </summary>
	internal partial class DllLoader
	{
		//order of lookups
		static string[] probes;
		static DllLoader()
		{
			JalviBex.Common.DynamicLoader dl=null;
			dl = JalviBex.Common.DynamicLoader.GetInstance();

			probes = new string[4];
			probes[(int)Probes.FSha] = dl.FindInstallationPath(@"Software\Data Fellows\JalviBex\Management Agent");
			probes[(int)Probes.FSav] = dl.FindInstallationPath(@"Software\Data Fellows\JalviBex\TNB");
			probes[(int)Probes.FSav2] = dl.FindInstallationPath(@"Software\Data Fellows\JalviBex\Anti-Virus");
			probes[(int)Probes.FSue] = dl.FindInstallationPath(@"Software\Data Fellows\JalviBex", "InstallationRootDirectory")+@"\common";
		}

	}
}
