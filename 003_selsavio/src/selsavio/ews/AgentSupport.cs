using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

using JalviBex.WA.Utils;
using JalviBex.FileTypeRecognition;
using JalviBex.AntiVirus.Msgs;
using JalviBex.AntiVirus.Utils;

namespace selsavio.ews
{
    /// <summary>
    /// This class contains support routines to help communicate with FSAV
    /// </summary>
    static class AgentSupport
    {
        public const string folderDelimiter = @"\";

        public static Library FTR
        {
            get { return ftr; }
        }

        /// <summary>
        /// Actual object placed here
        /// </summary>
        static Library ftr = null;

        static string currentDirectory = null;

        /// <summary>
        /// The BSTR loading utility
        /// </summary>
        /// <param name="array"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        [DllImport("oleaut32.dll", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr SysAllocStringByteLen(
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1, SizeParamIndex = 1)] byte[] array,
            uint length);

        /// <summary>
        /// Initializes FTR library object and loads 'ftrmagic.def' database
        /// </summary>
        /// <returns>true on success; If function fails 'ftr' is set to 'null'</returns>
        public static bool ftrInit()
        {
            string sFtrmagicPath = GetCurrentDirectory() + "ftrmagic.def";

            try
            {
                ftrCleanup();
                ftr = new JalviBex.FileTypeRecognition.Library(true);
                ftr.ValidateMagicDatabase(sFtrmagicPath);
                ftr.LoadMagicDatabase(sFtrmagicPath);
            }
            catch (Exception e)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "ftrInit() Failed : {0}", e.Message);

                if (null != ftr)
                {
                    ftr.Dispose();
                    ftr = null;
                }
            }

            return (null != ftr);
        }
        /// <summary>
        /// Cleans up the FTR class
        /// </summary>
        public static void ftrCleanup()
        {
            try
            {
                if (null != ftr)
                {
                    ftr.Dispose();
                }
            }
            catch (Exception e)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "ftrCleanup() Failed : {0}", e.Message);
            }
            finally
            {
                ftr = null;
            }
        }


        /// <summary>
        /// Returns EWS Host name
        /// </summary>
        /// <returns>Full EWS hostname if succeeded; Otherwise - empty string</returns>
        public static string GetHostName()
        {
            string sTcpIpParamsKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";

            return JalviBex.Management.RegistrySupport.RegGetStringValue(sTcpIpParamsKey, "Hostname", null);
        }

        /// <summary>
        /// Returns installation directory of EWS agent
        /// </summary>
        /// <returns>Installation directory</returns>
        public static string GetCurrentDirectory()
        {
            if (null == currentDirectory)
            {
                string sImagePath = Assembly.GetExecutingAssembly().Location;

                //
                // Look for ftrmagic.def file using Image path
                //
                sImagePath = sImagePath.Remove(sImagePath.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
                currentDirectory = sImagePath;
            }
            return currentDirectory;
        }

        /// <summary>
        /// Converts a TimeSpan object to the Exchange TimeSpan coding
        /// </summary>
        /// <param name="timespan">Time span to convert</param>
        /// <returns>Exchange TimeSpan coded value</returns>
        public static long ConvertTimespanToPolicyTimeTicks(System.TimeSpan timespan)
        {
            return (timespan.Ticks / 100000);   
        }

        // Returns Fully-Qualified Domain Name or null
        public static string GetComputerDnsName()
        {
            // Read it directly from registry
            string sTcpIpParamsKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
            string host = JalviBex.Management.RegistrySupport.RegGetStringValue(sTcpIpParamsKey, "Hostname", null);
            string domain = JalviBex.Management.RegistrySupport.RegGetStringValue(sTcpIpParamsKey, "Domain", null);

            if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(domain))
            {
                return (host + "." + domain);
            }
            return null;
        }
    }
}
