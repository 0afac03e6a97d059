/*
 * Bridges callers to the scanning client library and keeps all state in static fields, so every
 * caller in the process shares one library session and one BraveLix instance. dfsm_Init negotiates
 * the library version once, applies connection and temp-directory options, then creates or reuses
 * the shared instance that dfsm_Servers, dfsm_ScanContent, dfsm_ScanContent2, dfsm_ActiveClnts and
 * dfsm_SrcErrorActionTable act on. dfsm_Init must run first; before it, most other calls return an
 * error code or zero. dfsm_Destroy disposes the instance and terminates the library, after which
 * dfsm_Init starts again from scratch. Exceptions of type FScipException are turned into integer
 * HRESULT-style codes rather than passed on.
 */
using System;
using System.Threading;
using JalviBex.Scip.Client;
using JalviBex.AntiVirus.Utils;

namespace JalviBex.AntiVirus.Utils
{
    public static class  BraveLixLibWrap
    {
        /// <summary>
        /// The one client instance shared by all wrapper calls; created by dfsm_Init and cleared by
        /// dfsm_Destroy.
        /// </summary>
        private static BraveLix g_ScipMate = null;
        /// <summary>
        /// True from a successful library init until dfsm_Destroy; it keeps the library from being
        /// initialized twice and gates dfsm_Params.
        /// </summary>
        private static bool g_ScipInitialized = false;
        /// <summary>
        /// Filled in by fscipLibraryInit: highest_version drives the version fallback below, and
        /// version reports the version actually applied.
        /// </summary>
        private static FSCIPCDATA g_fscipcdata = new FSCIPCDATA();
        /// <summary>
        /// One value feeds the scan-content, operation and list-clients timeouts; a 0 passed to
        /// dfsm_Init or dfsm_Params falls back to 1800.
        /// </summary>
        private static ulong g_dwConnectionTimeout = (ulong)1800;
        /// <summary>
        /// Last temp directory found to exist, used as the first fallback when a newly requested
        /// one is missing.
        /// </summary>
        private static string szPrevDir = "";

        const Int32 MAX_SERVERS = 5;
        const Int32 FSCIPC_MAX_STR_RESULT = 65536;
        const UInt16 FSCIPC_VERSION_REQUIRED = 263;
        const String DEF_SCIP_SERVER = "127.0.0.1";

        /// <summary>
        /// Can be called again: later calls skip library init but still reapply the options,
        /// replace the event callback and reset the server list. client_type_id only matters on the
        /// call that first creates the instance.
        /// </summary>
        public static int dfsm_Init(UInt16 client_type_id, String pszServers, String pszDefService, ulong dwConnectionTimeout, ulong dwRestoreConnectionInterval, Boolean bDirectMode, ulong dwLoadSharingMethod, ulong dwSharedMemoryDataSize, String lpszTempDir, ReportEventCallBack  pReportEventCB)
        {
            FScipError rc = FScipError.eUnknown;
            Int32 hr = 0;

            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();

            try
            {
                FSTrace.Trace(FSTrace.SEVR_INFO, "dfsm_Init()");
                FSTrace.Trace(FSTrace.SEVR_INFO, "id={0}, '{1}':'{2}', conn.timeout={3}, reconn.interval={4}", client_type_id, ((pszServers != null) ? pszServers : ""), ((pszDefService != null) ? pszDefService : ""), dwConnectionTimeout, dwRestoreConnectionInterval);
                FSTrace.Trace(FSTrace.SEVR_INFO, "bDirectMode={0}, LoadSharingMethod={1}', SharedMemoryDataSize={2}", (bDirectMode?1:0), dwLoadSharingMethod, dwSharedMemoryDataSize);
                FSTrace.Trace(FSTrace.SEVR_INFO, "lpszTempDir='{0}'", lpszTempDir);
            
                if (g_ScipInitialized == false)
                {
                    // Version 263 is requested first; if the library reports it as unsupported,
                    // the highest version it offers is tried instead, provided it is at least 259
                    // (263 - 4). For example, a reported 261 leads to a second init with 261,
                    // while 258 ends with the unsupported-version code.
                    UInt16  i16ver  = FSCIPC_VERSION_REQUIRED;
                    rc = (FScipError)FScipLibWrap.fscipLibraryInit(i16ver, ref g_fscipcdata);
                    if (rc != FScipError.eNoError)
                    {
                        // Any error other than an unsupported version ends init at once, with no
                        // retry.
                        if (rc != FScipError.eScipUnsupportedVersion)
                        {
                            FSTrace.Trace(FSTrace.SEVR_INFO, "fscipLibraryInit() Failed : {0}", rc);

                            hr = BraveLixCommon.HRESULT_FROM_FSCIPRC(rc);
                            return hr;
                        }
                        i16ver = g_fscipcdata.highest_version;
                        FSTrace.Trace(FSTrace.SEVR_INFO, "FSCIP Highest Version : {0}", i16ver);
                        if (i16ver < FSCIPC_VERSION_REQUIRED - 4)
                        {
                            FSTrace.Trace(FSTrace.SEVR_ERR, "fscipLibraryInit() Failed : {0}", rc);
                            hr = BraveLixCommon.HRESULT_FROM_FSCIPRC(rc);
                            return hr;
                        }
                        rc = (FScipError)FScipLibWrap.fscipLibraryInit(i16ver, ref g_fscipcdata);
                        if (rc != FScipError.eNoError)
                        {
                            FSTrace.Trace(FSTrace.SEVR_ERR, "fscipLibraryInit() Failed : {0}", rc);
                            hr = BraveLixCommon.HRESULT_FROM_FSCIPRC(rc);
                            return hr;
                        }
                    }
                    FSTrace.Trace(FSTrace.SEVR_INFO, "FSCIP Applied Version : {0}", g_fscipcdata.version);
                    // Set only after a successful init, so a failed call leaves the next dfsm_Init
                    // free to try again.
                    g_ScipInitialized = true;
                }
                
                // May swap lpszTempDir for a fallback directory, or for null, before it goes into
                // OPT_TEMP_DIR.
                CheckTempDirectory(ref lpszTempDir);

                /* Modify connection timeout value to settings value */
                g_dwConnectionTimeout = (dwConnectionTimeout > 0 ) ? dwConnectionTimeout : 1800; //(30 minutes default)

                // Options go in as name/value pairs closed by OPT_END; the casts narrow each ulong
                // argument to Int32.
                FScipLibWrap.fscipSetLibraryOptions(
                                                        FScipLibOptions.OPT_DIRECT_MODE, (bDirectMode ? 1 : 0),
                                                        FScipLibOptions.OPT_LOAD_SHARING_METHOD, (Int32)dwLoadSharingMethod,
                                                        FScipLibOptions.OPT_SHARED_MEMORY_DATA_SIZE, (Int32)dwSharedMemoryDataSize,
                                                        FScipLibOptions.OPT_DEBUG, 0,
                                                        FScipLibOptions.OPT_RESTORE_CONN_INTERVAL, (Int32)dwRestoreConnectionInterval,
                                                        FScipLibOptions.OPT_SCAN_CONTENT_TIMEOUT, (Int32)g_dwConnectionTimeout,
                                                        FScipLibOptions.OPT_SCIP_OP_TIMEOUT, (Int32)g_dwConnectionTimeout,
                                                        FScipLibOptions.OPT_LIST_CLIENTS_TIMEOUT, (Int32)g_dwConnectionTimeout,
                                                        FScipLibOptions.OPT_TEMP_DIR, lpszTempDir,
                                                        FScipLibOptions.OPT_END
                                                   );

                // Here only null falls back to the defaults; an empty string is passed on as it
                // is, unlike in dfsm_Servers.
                if (pszServers == null)
                {
                    pszServers = DEF_SCIP_SERVER;   //localhost
                }
                if (pszDefService == null)
                {
                    pszDefService = "18971";
                }

                // The instance survives repeated dfsm_Init calls until dfsm_Destroy clears it.
                if (g_ScipMate == null)
                {
                    g_ScipMate = new BraveLix(client_type_id);
                    if (g_ScipMate == null)
                    {
                        hr = BraveLixCommon.MAKE_FSCIP_HERR(FScipError.eUnknown);
                        return hr;
                    }
                }
                
                g_ScipMate.SetReportEventProc(pReportEventCB);
                
                // Passing true forces a server-list reset on every init.
                hr = g_ScipMate.UpdateServers(pszServers, pszDefService, true);
            }
            catch (FScipException e)
            {
                hr = BraveLixCommon.MAKE_FSCIP_HERR(e.ErrorCode);
            }
            return hr;
        }

        public static int dfsm_Destroy()
        {
            Int32   hr    = 0;
 
            FSTrace.Trace(FSTrace.SEVR_INFO, "dfsm_Destroy()");
            try
            {
                // Exchange takes the instance and nulls the field in one atomic step, so two
                // concurrent destroys cannot both dispose it, and later wrapper calls find no
                // instance.
                BraveLix fsm = Interlocked.Exchange (ref g_ScipMate, null);
                if (fsm != null)
                    fsm.Dispose();

                #region /* FScipLibrary */
                if ( g_ScipInitialized == true )
                {
                    FScipError  rc = FScipError.eUnknown;
                    // Cleared before terminating, so even when fscipLibraryTerm throws (swallowed
                    // below) the next dfsm_Init initializes the library again.
                    g_ScipInitialized = false;
                    try
                    {
                        rc = (FScipError)FScipLibWrap.fscipLibraryTerm();
                    }
                    catch (Exception ex)
                    {
                    }
                    
                    // rc stays eUnknown when termination threw, so that case is traced as a
                    // failure too.
                    if (rc != FScipError.eNoError)
                    {
                        FSTrace.Trace(FSTrace.SEVR_ERR,"fscipLibraryTerm() Failed : {0}", rc);
                    }
                }
                #endregion

                // This path returns 0; a nonzero code comes only from the FScipException handler
                // below.
                return hr;
            }
            catch (FScipException e)
            {
                hr = BraveLixCommon.MAKE_FSCIP_HERR(e.ErrorCode);
            }
            return hr;
        }


        public static int dfsm_Servers(String pszServers, String pszDefService, Boolean bMandatoryReset)
        {
            // Stays an eUnknown error code when no instance exists, that is before dfsm_Init or
            // after dfsm_Destroy.
            Int32 hr = BraveLixCommon.MAKE_FSCIP_HERR(FScipError.eUnknown);
            try
            {
                FSTrace.Trace(FSTrace.SEVR_INFO, "dfsm_Servers('{0}':'{1}')", ((pszServers != null) ? pszServers : ""), ((pszDefService != null) ? pszDefService : ""));
                // Empty strings count as missing here, so "" becomes the local default server or
                // the default service.
                if (pszServers == null || pszServers.Length == 0)
                {
                    pszServers = DEF_SCIP_SERVER;
                }
                if (pszDefService == null || pszDefService.Length == 0)
                {
                    pszDefService = "18971";
                }

                if (g_ScipMate != null)
                {
                    hr = g_ScipMate.UpdateServers( pszServers, pszDefService, bMandatoryReset);
                }
            }
            catch (FScipException e)
            {
                hr = BraveLixCommon.MAKE_FSCIP_HERR(e.ErrorCode);
            }
            return hr;
        }

        public static int dfsm_Params( 
                                        ulong dwConnectionTimeout,
                                        ulong dwRestoreConnectionInterval,
                                        Boolean bDirectMode,
                                        ulong dwLoadSharingMethod,
                                        ulong dwSharedMemoryDataSize,
                                        String lpszTempDir
                                    )
        {
            // Returned unchanged when the library is not initialized, in which case no option is
            // applied.
            Int32 hr = BraveLixCommon.MAKE_FSCIP_HERR(FScipError.eUnknown);
            try
            {
                FSTrace.Trace(FSTrace.SEVR_INFO, "dfsm_Params()");
                FSTrace.Trace(FSTrace.SEVR_INFO, "conn.timeout={0}, reconn.interval={1}", dwConnectionTimeout, dwRestoreConnectionInterval);
                FSTrace.Trace(FSTrace.SEVR_INFO, "bDirectMode={0}, LoadSharingMethod={1}, SharedMemoryDataSize={2}", (bDirectMode ? 1 : 0), dwLoadSharingMethod, dwSharedMemoryDataSize);
                FSTrace.Trace(FSTrace.SEVR_INFO, "lpszTempDir='{0}'", lpszTempDir);
                if (g_ScipInitialized == true)
                {

                    /* Modify connection timeout value to settings value */
                    g_dwConnectionTimeout = (dwConnectionTimeout > 0 ) ? dwConnectionTimeout : 1800; //(30 minutes default)

                    CheckTempDirectory(ref lpszTempDir);

                    // Same option set as dfsm_Init minus OPT_DEBUG; the server list is left alone.
                    FScipLibWrap.fscipSetLibraryOptions(
                                                        FScipLibOptions.OPT_DIRECT_MODE, (bDirectMode ? 1 : 0),
                                                        FScipLibOptions.OPT_LOAD_SHARING_METHOD, (Int32)dwLoadSharingMethod,
                                                        FScipLibOptions.OPT_SHARED_MEMORY_DATA_SIZE, (Int32)dwSharedMemoryDataSize,
                                                        FScipLibOptions.OPT_RESTORE_CONN_INTERVAL, (Int32)dwRestoreConnectionInterval,
                                                        FScipLibOptions.OPT_SCAN_CONTENT_TIMEOUT, (Int32)g_dwConnectionTimeout,
                                                        FScipLibOptions.OPT_SCIP_OP_TIMEOUT, (Int32)g_dwConnectionTimeout,
                                                        FScipLibOptions.OPT_LIST_CLIENTS_TIMEOUT, (Int32)g_dwConnectionTimeout,
                                                        FScipLibOptions.OPT_TEMP_DIR, lpszTempDir,
                                                        FScipLibOptions.OPT_END
                                                       );
                    hr = 0;
                }
            }
            catch (FScipException e)
            {
                hr = BraveLixCommon.MAKE_FSCIP_HERR(e.ErrorCode);
            }
            return hr;
        }

        /// <summary>
        /// Returns 0 when no instance exists; otherwise hStopEvent is handed straight through.
        /// </summary>
        public static ulong dfsm_ActiveClnts(System.Threading.ManualResetEvent hStopEvent)
        {
            ulong   cClients = 0;
            
            if (g_ScipMate != null)
            {
                cClients = g_ScipMate.ActiveClnts(hStopEvent);
            }
            return cClients;
        }

        public static int dfsm_ScanContent(SM_CONTEXT_IF pContext, 
                                            System.Threading.ManualResetEvent hStopEvent, 
                                            ref FScipScanResultCode pResult,
                                            ulong ulVirusInfoSize, 
                                            ref String pszVirusInfo
                                           )
        {   
            Int32   hr    = BraveLixCommon.MAKE_FSCIP_HERR(FScipError.eUnknown);
            String sResult = "";
            try
            {
                // Set before the argument check, so callers see eNotInfected even when the call is
                // rejected.
                pResult = FScipScanResultCode.eNotInfected;
                // pszVirusInfo must come in non-null, and ulVirusInfoSize only has to be non-zero;
                // it does not limit the length of the text handed back.
                if (pszVirusInfo == null  || ulVirusInfoSize == 0)
                {
                    return -2147024809; //HRESULT_FROM_WIN32(ERROR_INVALID_PARAMETER);
                }
                // Cleared so that an empty result or a missing instance leaves "" rather than the
                // caller's earlier text.
                pszVirusInfo = "";
                if (g_ScipMate != null)
                {
                    hr = g_ScipMate.ScanContent(pContext, hStopEvent, ref pResult, ref sResult);
                    if (ulVirusInfoSize > 0 && sResult.Length > 0)
                    {
                        pszVirusInfo = sResult;
                    }
                }
            }
            catch (FScipException e)
            {
                hr = BraveLixCommon.MAKE_FSCIP_HERR(e.ErrorCode);
            }
            return hr;
        }

        /// <summary>
        /// Works like dfsm_ScanContent without the buffer arguments: sResult is reset to "" and
        /// then receives the result text directly.
        /// </summary>
        public static Int32  dfsm_ScanContent2( SM_CONTEXT_IF pContext, System.Threading.ManualResetEvent hStopEvent, ref FScipScanResultCode pResult, ref string sResult)
        {
            Int32 hr = BraveLixCommon.MAKE_FSCIP_HERR(FScipError.eUnknown);
            try
            {
                pResult = FScipScanResultCode.eNotInfected;
                sResult = "";
                if (g_ScipMate != null)
                {
                    hr = g_ScipMate.ScanContent(pContext, hStopEvent, ref pResult, ref sResult);
                }
            }
            catch(FScipException e)
            {
                hr = BraveLixCommon.MAKE_FSCIP_HERR(e.ErrorCode);
            }
            return hr;
        }


        /// <summary>
        /// Stores the table on the shared instance, so dfsm_Init must have created it first.
        /// </summary>
        public static void dfsm_SrcErrorActionTable(SrcErrorActionTable tab)
        {
            g_ScipMate.SrcErrProcessingTable = tab;
            FSTrace.Trace(FSTrace.SEVR_INFO, "m_SrcErrorActionTable : {0} {1} {2} {3} {4} {5}", tab.actScanFailed, tab.actTimeOut, tab.actEngineMailfunction, tab.actNoEngines, tab.actDecodingError, tab.actUnknown);
        }


        /// <summary>
        /// Reports whether the library is currently initialized, that is after a successful
        /// dfsm_Init and before dfsm_Destroy.
        /// </summary>
        public static bool ScipInitialized
        {
            get
            {
                return g_ScipInitialized;
            }
        }


        /// <summary>
        /// Picks a temp directory that exists: the requested one (remembered in szPrevDir), else
        /// the last remembered one, else the system temp path (remembered as well), else null. For
        /// example, if "D:\scan" is missing and "C:\tmp" was accepted earlier, lpptr becomes
        /// "C:\tmp"; a null input stays null.
        /// </summary>
        private static void CheckTempDirectory(ref String lpptr)
        {
            String  szNewDir = "";

            FSTrace.Trace(FSTrace.SEVR_INFO, "CheckTempDirectory()");

            szNewDir = lpptr;

            if (lpptr == null)
            {
                FSTrace.Trace(FSTrace.SEVR_INFO, "szNewDir is NULL");
                return;
            }
            FSTrace.Trace(FSTrace.SEVR_INFO, "szNewDir = '{0}'", szNewDir);
            FSTrace.Trace(FSTrace.SEVR_INFO, "szPrevDir = '{0}'", szPrevDir);

            if (is_there_directory(szNewDir))
            {
                szPrevDir = szNewDir;
                return;
            }

            FSTrace.Trace(FSTrace.SEVR_INFO, "Bad Temp Dir. : '{0}'", szNewDir);

            if (szPrevDir != null && is_there_directory(szPrevDir))
            {
                lpptr = szPrevDir;
                return;
            }

            FSTrace.Trace(FSTrace.SEVR_INFO, "Bad Prev Dir. : '{0}'", szPrevDir);
        
            szPrevDir = System.IO.Path.GetTempPath();

            if (is_there_directory(szPrevDir))
            {
                lpptr = szPrevDir;
                return;
            }

            lpptr = null;
        }

        /// <summary>
        /// Directory.Exists returns false for null or unusable paths instead of throwing.
        /// </summary>
        private static Boolean is_there_directory( String lpszDir )
        {
            Boolean dw = false;

            dw = System.IO.Directory.Exists(lpszDir);
            
            return dw;
        }
    }
}
