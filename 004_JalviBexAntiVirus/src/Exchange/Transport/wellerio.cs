/*
 * Keeps the transport agent's link to an out-of-process COM support object and the settings that
 * object supplies. Each public entry point first pings that object through
 * pingSupportingInterface. A failed ping or call disposes the object, and newSupportInterface
 * builds a replacement, at most once per throttle interval, then pulls XML settings from it.
 * applyXmlSettings deserializes settings, caches them in a file beside the assembly, and rebuilds
 * the intranet host set, the internal domain list and the SCIP scanning client. m_support is
 * guarded by a reader-writer lock, while derived objects are swapped by whole-reference assignment
 * so readers see either the old or the new instance.
 */
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;
using System.Collections.Specialized;
using System.Collections;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

using JalviBex.AntiVirus.Utils;
using JalviBex.Scip.Client;

namespace JalviBex.AntiVirus.Exchange.Transport
{
    /// <summary>
    /// Process-wide static state for the agent; init creates the stop event and loads settings, and
    /// cleanup tears the COM link down again, so init must run before code that waits on
    /// g_stopEvent.
    /// </summary>
    internal static class SYNETRADaemon
    {
        //////////////////////////////////////////////////////////////////////////
        public static void init()
        {
            // The event starts unsignalled and stays so until cleanup calls Set.
            g_stopEvent = new ManualResetEvent(false);
            // getSettings pings first, so when the COM server is reachable a new support object is
            // built here and its settings are applied before this null check.
            Settings settings = getSettings();
            // Reached only when no live COM object delivered settings; the last settings saved by
            // applyXmlSettings are read from disk instead.
            if(settings == null)
            {
                XmlSerializer ser = null;
                FileStream fileStream = null;
                try
                {
                    String xmlSetFile = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    // Cuts the path just after the last separator to keep the assembly folder; for
                    // example "C:\agent\x.dll" becomes "C:\agent\", and then "temp\" plus the
                    // settings file name is appended.
                    xmlSetFile = xmlSetFile.Remove(xmlSetFile.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                    xmlSetFile += "temp" + Path.DirectorySeparatorChar;
                    xmlSetFile += m_XmlSettings;
                    ser = new XmlSerializer(typeof(Settings));
                    // Opened read-only with FileShare.Read, so a concurrent reader is allowed but
                    // a writer in applyXmlSettings would fail until this stream is closed.
                    fileStream = new FileStream(xmlSetFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                    settings = (Settings)ser.Deserialize(fileStream);
                }
                catch (Exception)
                {
                    // A missing, locked or malformed file is treated as no settings, and the agent
                    // keeps its empty defaults.
                    settings = null;
                }
                finally
                {
                    if (fileStream != null)
                    {
                        fileStream.Close();
                        fileStream = null;
                    }
                }
                if (settings != null)
                {
                    m_settings = settings;
                    // The mask has bit 0x10000000 set, because 0xD8000000 has its top nibble D =
                    // 1101, so UpdateSettingDependedObjects reapplies SCIP parameters even when
                    // SCIP is already initialized.
                    SYNETRADaemon.UpdateSettingDependedObjects(settings, 0xD8000000u);
                    FSTrace.WriteLine(FSTrace.SEVR_INFO, "Latest Settings has been loaded");
                }
            }
        }

        /// <summary>
        /// Order matters: waiters are released first, then the COM object is disposed, and only
        /// then is the event reference dropped, so anything touching g_stopEvent after this needs a
        /// fresh init.
        /// </summary>
        public static void cleanup()
        {
            g_stopEvent.Set();
            // releaseSupportInterface clears m_support only because the argument is the current
            // object itself; a later ping would recreate it.
            releaseSupportInterface(m_support);
            m_settings = null;
            g_stopEvent = null;
        }

        // This method checks emailaddress is in the provided list or not
        public static bool isItInternalDomain(string domain)
        {
            // Uses the list built by the most recent UpdateSettingDependedObjects; before any
            // settings arrive it is empty and the answer is false.
            return isItInternalDomain(domain, IntrnalDomains);
        }

        /// <summary>
        /// Returns false for a null or empty domain or an empty list; otherwise the domain is
        /// wrapped in a WildcardMatcher and each list entry is tested in order, returning on the
        /// first match.
        /// </summary>
        public static bool isItInternalDomain(string domain, StringCollection intrnal_domains)
        {
            if (String.IsNullOrEmpty(domain))
                return false;
            if (intrnal_domains == null || intrnal_domains.Count <= 0)
                return false;

            WildcardMatcher wmatch = new WildcardMatcher(domain);
            foreach (string nextdomain in intrnal_domains)
            {
                if (wmatch.Match(nextdomain))
                    return true;
            }
            return false;
        } // End of isItInternalDomain


        public static JalviBex.AntiVirus.Utils.FSAddressSet IntranetHosts
        {
            // Returns whichever set was last published by UpdateSettingDependedObjects; callers
            // should take the reference once and use it, because it can be swapped between two
            // reads.
            get { return SYNETRADaemon.m_IntranetHosts; }
        }

        public static StringCollection IntrnalDomains
        {
            // The entries in this collection are upper-cased, split and de-duplicated by
            // UpdateSettingDependedObjects.
            get { return SYNETRADaemon.m_IntrnalDomains; }
        }


        public static Settings getSettings()
        {
            Settings retvalue = null;
            // The lock serializes callers of getSettings, so only one of them pings, and possibly
            // rebuilds the COM object, at a time.
            lock (m_settLock)
            {
                pingSupportingInterface();
                // May be null until settings have arrived either from the COM object or from the
                // cached file.
                retvalue = m_settings;
            }
            return retvalue;
        }


        public static bool isDaemonStarted()
        {
            bool retvalue = false;
            // Pinging first means a dead object has already been disposed and replaced or cleared,
            // so the check below reflects a live connection.
            pingSupportingInterface();
            // The infinite timeout (-1) blocks until no writer holds the lock.
            m_supprwl.AcquireReaderLock(-1); // we don't catch any exception here, as it turns out that AcquireReaderLock does not throw
            retvalue = (null != m_support);
            m_supprwl.ReleaseReaderLock();
            return retvalue;
        }

        //////////////////////////////////////////////////////////////////////////

        public static bool updateTransportStatistics(ref TransportStatistics inbStat, ref TransportStatistics outbStat, ref TransportStatistics intlStat)
        {
            FManagedCodeSupport support = null;
            bool bRet = false;
            pingSupportingInterface();
            try
            {
                m_supprwl.AcquireReaderLock(-1);
                support = m_support;
                if (support != null && support.ptr != null)
                {
                    // The three structures are passed by reference to the COM method, which may
                    // update them in place.
                    support.ptr.updateTransportStatistics(ref inbStat, ref outbStat, ref intlStat);
                    bRet = true;
                }
            }
            catch (Exception e)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "sendStatistics() Failed : {0}", e.Message);
            }
            finally
            {
                // The read lock is dropped before releaseSupportInterface, because that method
                // takes the writer lock.
                m_supprwl.ReleaseReaderLock();
                if( !bRet ) // if error than release com interface object
                {
                    // With no support object, support is null and the release only takes and drops
                    // the writer lock; with a failing object it is disposed and m_support is
                    // cleared if it is still the same instance.
                    releaseSupportInterface(support);
                }
            }
            return bRet;
        }

        //////////////////////////////////////////////////////////////////////////


        public static bool sendAlert(FSTrapSeverity severity, FSTrapId id, string[] args)
        {
            FManagedCodeSupport support = null;
            bool bRet = false;
            pingSupportingInterface();
            try
            {
                m_supprwl.AcquireReaderLock(-1);
                support = m_support;
                if (support != null && support.ptr != null)
                {
                    int nArgs = args.Length;
                    support.ptr.sendAlert((uint)severity, (uint)id, args);
                    bRet = true;
                }
            }
            catch (Exception e)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "sendAlert() Failed : {0}", e.Message);
            }
            finally
            {
                m_supprwl.ReleaseReaderLock();
                if (!bRet) // if error than release com interface object
                {
                    releaseSupportInterface(support);
                }
            }
            return bRet;
        }

        public static bool sendAlert(FSTrapSeverity severity, FSTrapId id)
        {
            // An empty array, not null, so the core overload always has a valid array for the COM
            // call.
            string[] args = { };
            return sendAlert(severity, id, args);
        }
        public static bool sendAlert(FSTrapSeverity severity, FSTrapId id, string s1)
        {
            // The overloads from here on pack one to nine strings, in order, into the array form.
            string[] args = { s1 };
            return sendAlert(severity, id, args);
        }
        public static bool sendAlert(FSTrapSeverity severity, FSTrapId id, string s1, string s2)
        {
            string[] args = { s1, s2 };
            return sendAlert(severity, id, args);
        }
        public static bool sendAlert(FSTrapSeverity severity, FSTrapId id, string s1, string s2, string s3)
        {
            string[] args = { s1, s2, s3 };
            return sendAlert(severity, id, args);
        }
        public static bool sendAlert(FSTrapSeverity severity, FSTrapId id, string s1, string s2, string s3, string s4)
        {
            string[] args = { s1, s2, s3, s4 };
            return sendAlert(severity, id, args);
        }
        public static bool sendAlert(FSTrapSeverity severity, FSTrapId id, string s1, string s2, string s3, string s4, string s5)
        {
            string[] args = { s1, s2, s3, s4, s5 };
            return sendAlert(severity, id, args);
        }
        public static bool sendAlert(FSTrapSeverity severity, FSTrapId id, string s1, string s2, string s3, string s4, string s5, string s6)
        {
            string[] args = { s1, s2, s3, s4, s5, s6 };
            return sendAlert(severity, id, args);
        }
        public static bool sendAlert(FSTrapSeverity severity, FSTrapId id, string s1, string s2, string s3, string s4, string s5, string s6, string s7)
        {
            string[] args = { s1, s2, s3, s4, s5, s6, s7 };
            return sendAlert(severity, id, args);
        }
        public static bool sendAlert(FSTrapSeverity severity, FSTrapId id, string s1, string s2, string s3, string s4, string s5, string s6, string s7, string s8)
        {
            string[] args = { s1, s2, s3, s4, s5, s6, s7, s8 };
            return sendAlert(severity, id, args);
        }
        public static bool sendAlert(FSTrapSeverity severity, FSTrapId id, string s1, string s2, string s3, string s4, string s5, string s6, string s7, string s8, string s9)
        {
            string[] args = { s1, s2, s3, s4, s5, s6, s7, s8, s9 };
            return sendAlert(severity, id, args);
        }


        //////////////////////////////////////////////////////////////////////////

        internal static void UpdateSettingDependedObjects(Settings set, uint mask)
        {
            if (set == null)
                return;

            FSAddressSet ipcheckset = new FSAddressSet();
            // Parsing happens into a fresh set that is published only afterwards, so readers of
            // IntranetHosts never see a half-filled set.
            ipcheckset.Parse(set.IntranetHosts);
            m_IntranetHosts = ipcheckset; // it's the atomic op.
            ipcheckset.dump("IntranetHosts");


            string internaldomain = set.InternalDomains;
            StringCollection SC_InternalDomain = new StringCollection();
            if (!String.IsNullOrEmpty(internaldomain))
            {
                // Upper-casing makes the duplicate check below case-insensitive.
                internaldomain = internaldomain.ToUpper();
                char[] delim = { ' ', ',' };
                // Splitting on both space and comma leaves empty strings between adjacent
                // delimiters: "a.com, b.com a.com" gives "A.COM", "", "B.COM", "A.COM", which ends
                // up as the two entries A.COM and B.COM.
                string[] parsedArray = internaldomain.Split(delim);
                foreach (string nextdomain in parsedArray)
                {
    	            if (String.IsNullOrEmpty(nextdomain))
                        continue;
                    if(!SC_InternalDomain.Contains(nextdomain))
                        SC_InternalDomain.Add(nextdomain);
                }
            }
            if (FSTrace.bTraceEnabled)
            {
	            FSTrace.Trace(FSTrace.SEVR_INFO, "'IntrnalDomains' list has {0} element(s) :", SC_InternalDomain.Count);
	            foreach(string nextdomain in SC_InternalDomain)
	            {
		            FSTrace.Trace(FSTrace.SEVR_INFO, "'{0}'", nextdomain);
	            }
            }
            m_IntrnalDomains = SC_InternalDomain; // construct new collection and assign it, thus it's atomic operation.


            // Read once so that the init-or-reconfigure choice below uses a single consistent
            // value.
            bool bInitialized = BraveLixLibWrap.ScipInitialized;
            //////////////////////////////////////////////////////////////////////////
            if (!bInitialized || (mask & 0x10000000u) != 0) // do not call if it's already initialized, but there is no new settings for SCIP
            {			
	            int iret = 0;
	            //////////////////////////////////////////////////////////
	            // Start SCIP Mate
	            //////////////////////////////////////////////////////////
	            string szCSAddress = set.ContentScannerServerAddress;
	            int iCSPort = set.ContentScannerServerPort;
	            string szScipWorkingFolder;
	            if(!String.IsNullOrEmpty(set.SCIPWorkingDirectory)) 
	            {
		            string szConfiguredFolder = set.SCIPWorkingDirectory;
		            // A path starting with ".\" is resolved against the assembly folder: ".\scan"
		            // becomes "<assembly folder>\scan". Any other value is used exactly as given.
		            if(szConfiguredFolder.StartsWith(@".\"))
		            {		// work with relative path
			            szConfiguredFolder = szConfiguredFolder.Remove(0, 2);
			            szScipWorkingFolder = System.Reflection.Assembly.GetExecutingAssembly().Location;
			            szScipWorkingFolder = szScipWorkingFolder.Remove(szScipWorkingFolder.LastIndexOf(Path.DirectorySeparatorChar) + 1);
			            szScipWorkingFolder += szConfiguredFolder;
		            }
		            else			// work with absolute path
		            {
			            szScipWorkingFolder = szConfiguredFolder;
		            }
	            }
	            else	// default value
	            {
		            szScipWorkingFolder = System.Reflection.Assembly.GetExecutingAssembly().Location;
				    szScipWorkingFolder = szScipWorkingFolder.Remove(szScipWorkingFolder.LastIndexOf(Path.DirectorySeparatorChar) + 1);
				    // With no configured folder the default is the "temp" folder beside the
				    // assembly, the same folder that holds the cached settings file.
				    szScipWorkingFolder += @"temp";
	            }
	            if (!bInitialized)
	            {
		            try
		            {
                        // When tracing to a file, SCIP gets its own log whose name comes from the
                        // agent's log path, so the two traces do not share a file.
                        if (FSTrace.bTraceEnabled && !String.IsNullOrEmpty(FSTrace.szDebugLogFile))
			            {
				            string newDbgLogFile = FSTrace.szDebugLogFile;
				            int ip;
				            // For "C:\logs\trace.txt" the extension is cut to give
				            // "C:\logs\trace". With no dot but a backslash, as in "C:\logs\trace",
				            // the file name is replaced to give "C:\logs\wellerio". Then the tick
				            // count and "_scip.log" are appended, for example
				            // "C:\logs\trace123456_scip.log".
				            if((ip=newDbgLogFile.LastIndexOf('.')) > 0)	newDbgLogFile = newDbgLogFile.Remove(ip);
				            else if((ip=newDbgLogFile.LastIndexOf('\\')) > 0)
				            {
					            newDbgLogFile = newDbgLogFile.Remove(ip+1) + "wellerio";
				            }
				            newDbgLogFile += System.Environment.TickCount.ToString() + "_scip.log";
				            FSTrace.Trace(FSTrace.SEVR_INFO, "fscipSetTrace('{0}')", newDbgLogFile);
				            FScipLibWrap.fscipSetTrace(newDbgLogFile, 15, 1, 1);
			            }
			            iret = BraveLixLibWrap.dfsm_Init((ushort)2,
						        !String.IsNullOrEmpty(szCSAddress)?szCSAddress:"127.0.0.1",
						        iCSPort.ToString(),
						        (UInt64)set.SCIPConnectionTimeout, 
						        (UInt64)set.SCIPRestoreConnectionInterval, 
						        set.SCIPLocalInteractionMode != 0 ? true : false,
						        0UL,
						        (UInt64)set.SCIPMaxSizeInMemoryData*1024, 
						        szScipWorkingFolder, new ReportEventCallBack(SYNETRADaemon.ScipEventsLogger)
						        );
			            FSTrace.Trace(FSTrace.SEVR_INFO, "dfsm_Init() result : {0}", iret);
			            // The error action table is installed only after a successful init, which
			            // returns 0, and is left unset when init fails.
			            if (iret == 0)
			            {
                            SrcErrorActionTable errorTable = new SrcErrorActionTable(); // default initialization
                            errorTable.actScanFailed = SrcErrorActionEnum.seActionQuarantine;
                            errorTable.actTimeOut = SrcErrorActionEnum.seActionQuarantine;
                            errorTable.actEngineMailfunction = SrcErrorActionEnum.seActionRepeatScanning;
                            errorTable.actNoEngines = SrcErrorActionEnum.seActionRepeatScanning;
                            errorTable.actDecodingError = SrcErrorActionEnum.seActionQuarantine;
                            errorTable.actUnknown = SrcErrorActionEnum.seActionRepeatScanning;
    			            BraveLixLibWrap.dfsm_SrcErrorActionTable(errorTable);
			            }
		            }
		            catch (Exception e)
		            {
			            FSTrace.Trace(FSTrace.SEVR_ERR, "dfsm_Init() Failed : {0}", e.Message);
		            }
	            }
	            else
	            {
		            try
		            {	
			            // On an already running client, the parameters and the server list are
			            // updated separately. Each result is only traced, so a failed dfsm_Params
			            // does not stop dfsm_Servers from being called.
			            iret = BraveLixLibWrap.dfsm_Params(
					            (UInt64)set.SCIPConnectionTimeout, 
					            (UInt64)set.SCIPRestoreConnectionInterval, 
					            set.SCIPLocalInteractionMode != 0 ? true : false, 
					            0UL, 
					            (UInt64)set.SCIPMaxSizeInMemoryData*1024, 
					            szScipWorkingFolder);
			            FSTrace.Trace(FSTrace.SEVR_INFO, "dfsm_Params() result : {0}", iret);
			            iret = BraveLixLibWrap.dfsm_Servers(
					            !String.IsNullOrEmpty(szCSAddress)?szCSAddress:"127.0.0.1",
					            iCSPort.ToString(), true);
			            FSTrace.Trace(FSTrace.SEVR_INFO, "dfsm_Servers() result : {0}", iret);
		            }
		            catch (Exception e)
		            {
			            FSTrace.Trace(FSTrace.SEVR_ERR, "dfsm_Params()/dfsm_Servers() Failed : {0}", e.Message);
		            }
	            }
            }
        }


        //////////////////////////////////////////////////////////////////////////

        //
        // SCIP CSAPI Version 3
        //
        public static void ScipEventsLogger(BraveLixEvents wType, FScipError fsciprc, string s1, string s2)
        {
            // The error code is formatted as its integer value, for example "FScipError:5", for
            // use in alert text.
            String sFSciprc = "FScipError:" + (int)fsciprc;
            switch (wType)
            {
                case BraveLixEvents.SM_EVENT_ConnectionEstablished: // param1 = current server
                    if (String.IsNullOrEmpty(s1))
                        break;
                    sendAlert(FSTrapSeverity.REPORT_INFO, FSTrapId.infoConnectionEstablished, s1, m_AgentName);
                    FSTrace.Trace(FSTrace.SEVR_INFO, "Connection was established with '{0}'", s1);
                    break;
                case BraveLixEvents.SM_EVENT_errConnectServer: // param1 = failed server, param2 = error occurred
                    // A connect-error event carrying ERR_NONE is treated as no error and produces
                    // nothing.
                    if (String.IsNullOrEmpty(s1) || (fsciprc == FScipError.ERR_NONE))
                        break;
                    sendAlert(FSTrapSeverity.REPORT_ERR, FSTrapId.errConnectServer, s1, sFSciprc, m_AgentName);
                    FSTrace.Trace(FSTrace.SEVR_ERR, "Connection failed with '{0}', error {1}", s1, sFSciprc);
                    break;
                case BraveLixEvents.SM_EVENT_warnSwitchServer: // param1 = failed server(from), param2 = new server(to)
                    if (String.IsNullOrEmpty(s1) || String.IsNullOrEmpty(s2))
                        break;
                    sendAlert(FSTrapSeverity.REPORT_WARN, FSTrapId.warnSwitchServer, s1, s2, m_AgentName);
                    FSTrace.Trace(FSTrace.SEVR_WARN, "Connection was switched from '{0}' to '{1}'", s1, s2);
                    break;
                case BraveLixEvents.SM_EVENT_errNoMoreServer:
                    sendAlert(FSTrapSeverity.REPORT_ERR, FSTrapId.errNoMoreServer, m_AgentName);
                    FSTrace.Trace(FSTrace.SEVR_ERR, "There are no any active servers");
                    break;
                // Generic errors and unknown event types are deliberately dropped without an
                // alert.
                case BraveLixEvents.SM_EVENT_err:
                default:
                    break;
            }
        }

        /// <summary>
        /// Applies a settings XML string from the COM server or its change callback. A null or
        /// empty string is ignored; a string that fails to deserialize is traced and the current
        /// settings stay in place.
        /// </summary>
        internal static void applyXmlSettings(string xmlSet, uint mask)
        {
            if (xmlSet == null)
                return;
            if( xmlSet.Length <= 0 )
                return;

            XmlSerializer ser = null;
            MemoryStream memStream = null;
            Settings set = null;
            try
            {
                ser = new XmlSerializer(typeof(Settings));
                // The string is encoded as UTF-8 bytes, and the same buffer is later written to
                // disk, so the cached file holds exactly what was received.
                memStream = new MemoryStream(SYNETRADaemon.StringToUTF8ByteArray(xmlSet));
                set = (Settings)ser.Deserialize(memStream);
                if (set != null)
                {
                    FileStream fileStream = null;
                    try
                    {
                        String xmlSetFile = System.Reflection.Assembly.GetExecutingAssembly().Location;
                        xmlSetFile = xmlSetFile.Remove(xmlSetFile.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                        xmlSetFile += "temp" + Path.DirectorySeparatorChar;
                        xmlSetFile += m_XmlSettings;
                        // The old cache file is deleted and recreated with FileShare.None; any I/O
                        // failure is swallowed, so a failed save never blocks applying the
                        // settings.
                        if (File.Exists(xmlSetFile))
                        {
                            File.Delete(xmlSetFile);
                        }
                        fileStream = new FileStream(xmlSetFile, FileMode.Create, FileAccess.Write, FileShare.None);
                        // WriteTo copies the whole buffer regardless of the stream position the
                        // deserializer left behind.
                        memStream.WriteTo(fileStream);
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        if (fileStream != null)
                        {
                            fileStream.Close();
                            fileStream = null;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                set = null;
                FSTrace.Trace(FSTrace.SEVR_ERR, "Deserialize('Settings') Failed : {0}", e.Message);
            }
            finally
            {
                if (memStream != null)
                {
                    memStream.Close();
                    memStream = null;
                }
            }
            if (set != null)
            {
                // Publication order: the settings reference first, then the scan-settings cache is
                // cleared so it rebuilds from the new settings, then the derived objects, and
                // finally the alert.
                m_settings = set;
                ScanSettings.resetScanSettingsCache();
                SYNETRADaemon.UpdateSettingDependedObjects(set, mask);
                FSTrace.WriteLine(FSTrace.SEVR_INFO, "New Settings has been received");
                SYNETRADaemon.sendAlert(FSTrapSeverity.REPORT_INFO, FSTrapId.infoNewSettingsReceived, "The " + m_AgentName);
            }
        }

        /// <summary>
        /// Fetches the settings XML from the current COM object, or returns null when there is none
        /// or the call fails. newSupportInterface passes false because pinging here would re-enter
        /// newSupportInterface.
        /// </summary>
        private static string getXmlSettings(bool bPingSupportInferface)
        {
            FManagedCodeSupport support = null;
            string retvalue = null;
            bool bRet = false;
            if(bPingSupportInferface)
            	pingSupportingInterface();
            try
            {
                m_supprwl.AcquireReaderLock(-1);
                support = m_support;
                if (support != null && support.ptr != null)
                {
                    // The argument 1u matches the identifier the constructor of
                    // FManagedCodeSupport uses when registering its settings listener.
                    retvalue = support.ptr.getSettings(1u);
                    bRet = true;
                }
            }
            catch (Exception e)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "getXmlSettings() Failed : {0}", e.Message);
                retvalue = null;
            }
            finally
            {	
                m_supprwl.ReleaseReaderLock();
                if (!bRet) // if error then release com interface object
                {
                    // A failed fetch disposes the object, so the next ping rebuilds it.
                    releaseSupportInterface(support);
                }
            }
            return retvalue;
        }

        /// <summary>
        /// ping supporting interface
        /// </summary>
        private static bool pingSupportingInterface()
        {
            FManagedCodeSupport support = null;
            bool bRet = false;
            try
            {
                m_supprwl.AcquireReaderLock(-1);
                support = m_support;
                if (support != null && support.ptr != null )
                {
                    support.ptr.ping(); // if error then get error exception, than remove it safely fro daemon.
                    bRet = true;
                }
            }
            catch (Exception e)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "pingSupportingInterface() Failed : {0}", e.Message);
            }
            finally
            {
                // The reader lock must be released before newSupportInterface, which takes the
                // writer lock.
                m_supprwl.ReleaseReaderLock();
                if (!bRet) // if error then create new com interface object
                {
                    newSupportInterface(support);
                }
            }
            return bRet;
        }
        /// <summary>
        /// Generates new supporting object and replaces old object 
        /// </summary>
        private static bool newSupportInterface(FManagedCodeSupport prev)
        {
            FManagedCodeSupport support = null;
            bool bRet = false;
            bool bValid = true;


            m_supprwl.AcquireWriterLock(-1);
            // GetHashCode here is the override in FManagedCodeSupport, used as an identity tag for
            // the instance.
            bRet = m_support != null && m_support.ptr != null;
            if (prev != null)
            {
                if (bRet && m_support.GetHashCode() != prev.GetHashCode() )
                {
                    bValid = false;
                }
            }
            else if (bRet)
            {
                bValid = false;
            }
            if (bValid)
            {
                uint oldTime = (uint) System.Environment.TickCount;
                // Throttles creation attempts: a 30 s gap applies during the first 10 minutes of
                // uptime (600,000 ms of TickCount), then a 2 min gap. Unsigned subtraction keeps
                // the gap correct across TickCount wrap-around.
                uint interval = oldTime > 10*60*1000 ? m_supportCDelay1 : m_supportCDelay0;
                // For example, at oldTime 700,000 with the last attempt at 650,000, the gap of
                // 50,000 does not exceed 120,000, so no object is created and m_support becomes
                // null below.
                if ( (oldTime - m_supportCTime) > interval )
                {
                    m_supportCTime = oldTime;
                    try
                    {
                        support = new FManagedCodeSupport();
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // A wrapper whose COM activation failed has a null ptr; it is disposed
                        // immediately so only usable wrappers are ever installed.
                        if (support != null && support.ptr == null)
                        {
                            support.Dispose();
                            support = null;
                        }
                    }
                }
            }
            try
            {
                if (prev != null)
                {
                    prev.Dispose();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (bValid)
                {
                    // When throttled or failed, support is null, so the broken object is replaced
                    // by null rather than kept.
                    m_support = support;
                }
                bRet = m_support != null && m_support.ptr != null;
             }
            m_supprwl.ReleaseWriterLock();

            if (bValid)
            {
                if (bRet)
                {
                    // Runs after the writer lock is released, because getXmlSettings and
                    // applyXmlSettings take the reader lock and publish settings.
                    String xmlsettings = getXmlSettings(false);
                    // This is the same mask init uses, so a newly connected COM object also
                    // reapplies SCIP parameters.
                    applyXmlSettings(xmlsettings, 0xD8000000u);
                }
            } // if (bValid)

            return bRet;
        }

        /// <summary>
        /// Disposes supp and clears m_support only when it is still that same instance, so a
        /// replacement already installed by another thread survives.
        /// </summary>
        private static void releaseSupportInterface(FManagedCodeSupport supp)
        {
            try
            {
                m_supprwl.AcquireWriterLock(-1);
                if (supp != null)
                {
                    if (m_support != null && m_support.GetHashCode() == supp.GetHashCode())
                    {
                        m_support = null;
                    }
                    supp.Dispose();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                m_supprwl.ReleaseWriterLock();
            }
        }

        public static string GetCurrentDirectory()
        {
            // Returns the assembly folder with its trailing separator, the same base that the
            // settings file and the SCIP folder paths are built on.
            String szCurDir = System.Reflection.Assembly.GetExecutingAssembly().Location;
            szCurDir = szCurDir.Remove(szCurDir.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            return szCurDir;
        }

        public static String UTF8ByteArrayToString(Byte[] characters)
        {
            return Encoding.UTF8.GetString(characters);
        }

        public static Byte[] StringToUTF8ByteArray(String s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        //////////////////////////////////////////////////////////////////////////

        // diagnostic events
        public static ManualResetEvent g_stopEvent = null;

        private static Object m_settLock = new Object();
        private static volatile Settings m_settings = null;
        private static String m_XmlSettings = @"wellerio.Set";
        private static String m_AgentName = @"JalviBex Anti-Virus for Microsoft Exchange Transport Agent";

        private static ReaderWriterLock m_supprwl = new ReaderWriterLock();
        private static volatile FManagedCodeSupport m_support = null;
        private static uint m_supportCTime = 0;
        private static uint m_supportCDelay0 = 30000; // 30 sec
        private static uint m_supportCDelay1 = 120000; // 2 min

        private static volatile FSAddressSet m_IntranetHosts = new FSAddressSet();
        private static volatile StringCollection m_IntrnalDomains = new StringCollection();
    } // class SYNETRADaemon

    /// <summary>
    /// Wrapper for the out-of-process COM object; a null ptr means activation failed. It also
    /// implements the listener interface the COM server calls back on.
    /// </summary>
    internal class FManagedCodeSupport : System.IDisposable, IFSettingsChangeListener
    {

        public IFManagedCodeSupport ptr
        {
            get
            {
                return m_object;
            }
        }

        /// <summary>
        /// The code combines creation time and COM object hash so that instances can be compared by
        /// SYNETRADaemon; two wrappers made in the same tick around the same COM object would
        /// compare equal.
        /// </summary>
        public override int GetHashCode()
        {
            return m_hashCode;
        }

        public FManagedCodeSupport()
        {
            try
            {
                m_hashCode = System.Environment.TickCount;
                // The COM class is located by ProgID, and the interface IID is read from the
                // GuidAttribute on IFManagedCodeSupport, so the interface declaration must carry
                // that attribute or attrs[0] throws.
                Type comobjType = Type.GetTypeFromProgID("SYNETRAD.FManagedCodeSupport");
                Guid comobjectClassGuid = comobjType.GUID;
                Object[] attrs = typeof(IFManagedCodeSupport).GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), true);
                System.Runtime.InteropServices.GuidAttribute guidAttr = attrs[0] as System.Runtime.InteropServices.GuidAttribute;
                Guid interfaceGuid = new Guid(guidAttr.Value);
                // CLSCTX_LOCAL_SERVER requests an out-of-process server, so calls through ptr
                // cross a process boundary and can fail when that server exits.
                m_object = (IFManagedCodeSupport)Ole32Methods.CoCreateInstance(comobjectClassGuid, null, Ole32Methods.CLSCTX_LOCAL_SERVER, interfaceGuid);
                if (m_object != null)
                {
                    m_hashCode ^= m_object.GetHashCode();
                    // Registering this wrapper as listener makes the server push settings changes
                    // and statistics resets into settingsChanged and resetStatistics.
                    m_object.setSettingsListener(1u, this);
                }
            }
            catch (Exception e)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "FManagedCodeSupport() Failed : {0}", e.Message);
                // Any failure leaves m_object null, which callers treat as an unusable wrapper.
                if (m_object != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_object);
                    m_object = null;
                }
            }
        }

        ~FManagedCodeSupport()
        {
            // The finalizer uses the same release path as Dispose, so a wrapper that is never
            // disposed still releases its COM reference.
            Dispose();
        }

        public virtual void Dispose()
        {
            // Nulling the field after release makes a second Dispose, as from the finalizer, a
            // no-op.
            if (m_object != null)
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(m_object);
                m_object = null;
            }
        }

        //////////////////////////////////////////////////////////////////////////
        // This is C# implementation of IFSettingsChangeListener COM interface
        public void settingsChanged(uint mask, string xmlSet)
        {
            // Runs on the COM callback thread and goes through the same path as a pulled settings
            // fetch, including saving the file and sending the alert.
            SYNETRADaemon.applyXmlSettings(xmlSet, mask);
        }

        public void resetStatistics(UInt32 type, UInt32 mask)
        {
            FSTrace.Trace(FSTrace.SEVR_INFO, "resetStatistics({0},{1})", type, mask );
            // Only type 2 restarts statistics; every other type is traced and ignored.
            if( type != 2u )
                return;
            SYNETRAStatistics.StartNewStatistics(mask);
        }
        //////////////////////////////////////////////////////////////////////////

        private IFManagedCodeSupport m_object;
        /// <summary>
        /// Set once in the constructor and never changed, so identity comparisons stay stable for
        /// the wrapper's lifetime.
        /// </summary>
        private int m_hashCode;
    } // class FManagedCodeSupport

    internal static class QREASONS
    {
        /// <summary>
        /// Filled once by the static constructor; callers get this same Hashtable instance through
        /// WeightsTable.
        /// </summary>
        private static System.Collections.Hashtable _table;

        public static Hashtable WeightsTable
        {
            get { return _table; }
        }

        /// <summary>
        /// Maps each quarantine type to a boxed int weight, with INFECTED highest at 9 and UNKNOWN
        /// lowest at 0; Hashtable.Add throws if a key repeats, so each type appears once.
        /// </summary>
        static QREASONS()
        {
            _table = new System.Collections.Hashtable(9);
            _table.Add(QTYPE.QUARANTINE_UNKNOWN, 0);
            _table.Add(QTYPE.QUARANTINE_SCANFAILURE, 7);
            _table.Add(QTYPE.QUARANTINE_INFECTED, 9);
            _table.Add(QTYPE.QUARANTINE_SUSPICIOUS, 3);
            _table.Add(QTYPE.QUARANTINE_DISALLOWED, 5);
            _table.Add(QTYPE.QUARANTINE_BANNED, 6);
            _table.Add(QTYPE.QUARANTINE_SPAM, 1);
            _table.Add(QTYPE.QUARANTINE_UNSAFE, 6);
            _table.Add(QTYPE.QUARANTINE_GRAYWARE, 8);
        }
    }

    /// <summary>
    /// Per-message scan result flags, the stripped attachment count and the last infection name,
    /// filled by the scanning code.
    /// </summary>
    class FSMsgStatistics
    {
        public bool IsSenderInternal;
        public bool IsInfected;
        public bool IsGrayware;
        public bool IsHighVirusRisk;
        public bool IsMediumVirusRisk;
        public bool IsSuspicious;
        public bool IsUncertain;
        public bool IsBanned;
        public bool IsSpam;
        public uint StrippedAttachments;
        public String lastInfection;
    }

    class FSMsgProperties
    {
        public string Sender
        {
            get { return m_Sender; }
            set { m_Sender = value; }
        }
        public string Recipient
        {
            get { return m_Recipient; }
            set { m_Recipient = value; }
        }
        public string Subject
        {
            get { return m_Subject; }
            set { m_Subject = value; }
        }
        public string MessageId
        {
            get { return m_MessageId; }
            set { m_MessageId = value; }
        }
        public string Server
        {
            get { return m_Server; }
            set { m_Server = value; }
        }
        public FSMsgQuarantDelegate QuarantDelegate
        {
            get { return m_qDelegate; }
            set { m_qDelegate = value; }
        }
        public SmtpServer SMTPServer
        {
            get { return m_SmtpServer; }
            set { m_SmtpServer = value; }
        }
        public SubmittedMessageEventSource EventSource
        {
            get { return m_EvSource; }
            set { m_EvSource = value; }
        }

        public bool IsDisclaimerExist
        {
            get { return m_IsDisclaimerExist; }
            set { m_IsDisclaimerExist = value; }
        }

        public string xMsTnefCorrelator
        {
            get { return m_xMsTnefCorrelator; }
            set { m_xMsTnefCorrelator = value; }
        }

        /// <summary>
        /// Missing values become localized placeholders rather than null. MessageId and
        /// xMsTnefCorrelator stay null and IsDisclaimerExist stays false until they are set.
        /// </summary>
        public FSMsgProperties()
        {
            m_Sender = JalviBex.AntiVirus.Utils.Localization.szUnknownSender;
            m_Recipient = JalviBex.AntiVirus.Utils.Localization.szUnknownRecipient;
            m_Subject = JalviBex.AntiVirus.Utils.Localization.szNone;
            m_Server = JalviBex.AntiVirus.Utils.Localization.szUnknown;
            m_qDelegate = null;
            m_SmtpServer = null;
            m_EvSource = null;
        }

        /// <summary>
        /// Stores the arguments as given, nulls included, and sets only Server to the localized
        /// unknown placeholder.
        /// </summary>
        public FSMsgProperties( string sender, string recipient, string subject, FSMsgQuarantDelegate qdelegate, 
            SmtpServer smtpServer, SubmittedMessageEventSource evSource)
        {
            m_Sender = sender;
            m_Recipient = recipient;
            m_Subject = subject;
            m_Server = JalviBex.AntiVirus.Utils.Localization.szUnknown;
            m_qDelegate = qdelegate;
            m_SmtpServer = smtpServer;
            m_EvSource = evSource;
        }

        private string m_Sender;
        private string m_Recipient;
        private string m_Subject;
        private string m_MessageId;
        private string m_Server;
        private FSMsgQuarantDelegate m_qDelegate;
        private SmtpServer m_SmtpServer;
        private SubmittedMessageEventSource m_EvSource;
        private bool m_IsDisclaimerExist;
        private string m_xMsTnefCorrelator;
    }
} // namespace
