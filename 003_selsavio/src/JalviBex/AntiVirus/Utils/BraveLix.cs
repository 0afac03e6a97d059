/*
 * Each public call holds m_lock while it uses the connection, so scans, server updates and client
 * counts run one at a time against the current server. Connect opens the connection lazily and
 * tries the servers in list order from the first. During a scan, network failures drop the
 * connection and reconnect, with the number of tries bounded by the number of servers. SrcError
 * turns errors that prevent a verdict into a result and return code according to the configured
 * SrcErrorActionTable. Each connection event is traced and also passed to the report callback if
 * one is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using JalviBex.Scip.Client;

namespace JalviBex.AntiVirus.Utils
{
    // The scanning-engine client that BraveLixLibWrap drives: keeps the list of content-scanner servers,
    // the connection to the current one (switching to the next when it fails), and scans SM_CONTEXT_IF objects.
    public class BraveLix : IDisposable
    {
        /// <summary>
        /// Size in bytes of each read from and each write to the context's stream (64 KiB).
        /// </summary>
        private const int READ_CHUNK_SIZE = 65536;

        private readonly object m_lock = new object();
        private ushort m_clientType;
        private ReportEventCallBack m_reportEvent = null;
        private List<string> m_servers = new List<string>();
        private FScipConnection m_conn = null;
        /// <summary>
        /// A default table is used until SrcErrProcessingTable replaces it; SrcError reads its
        /// action for each kind of failure.
        /// </summary>
        private SrcErrorActionTable m_srcErrTable = new SrcErrorActionTable();

        public BraveLix(ushort clientType)
        {
            m_clientType = clientType;
        }

        public SrcErrorActionTable SrcErrProcessingTable
        {
            set { m_srcErrTable = value; }
        }

        public void SetReportEventProc(ReportEventCallBack pReportEventCB)
        {
            m_reportEvent = pReportEventCB;
        }

        // servers: "host[:port]" items separated by commas or spaces; defaultService is the port of items without one.
        public int UpdateServers(string servers, string defaultService, bool reset)
        {
            List<string> list = new List<string>();
            foreach (string item in (servers ?? "").Split(new char[] { ',', ' ', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Semicolons and tabs also separate items. An item keeps its own port only if a
                // colon follows at least one character: "scan1" with defaultService "1234" becomes
                // "scan1:1234". When defaultService is empty, BraveLixConstants.DEF_SCIP_SERVICE
                // is used.
                list.Add(item.IndexOf(':') > 0 ? item : item + ":" + (string.IsNullOrEmpty(defaultService) ? BraveLixConstants.DEF_SCIP_SERVICE : defaultService));
            }
            // A list without any server is rejected, and the current servers and connection stay
            // as they are.
            if (list.Count == 0)
            {
                return BraveLixCommon.MAKE_FSCIP_HERR(FScipError.FSCIP_RC_INVALID_URL);
            }

            lock (m_lock)
            {
                // The same list in the same order, with a live connection, is kept unless reset
                // asks for a reconnect.
                if (!reset && m_conn != null && string.Join(",", list.ToArray()) == string.Join(",", m_servers.ToArray()))
                {
                    return HResult.S_OK;
                }
                FSTrace.Trace(FSTrace.SEVR_INFO, "BraveLix.UpdateServers('{0}')", string.Join(",", list.ToArray()));
                // The old connection is dropped before the list is swapped, so Connect starts from
                // the first new server. The result is S_OK even when no new server answers;
                // Connect reports that case through events.
                Disconnect();
                m_servers = list;
                Connect();
            }
            return HResult.S_OK;
        }

        public ulong ActiveClnts(ManualResetEvent hStopEvent)
        {
            lock (m_lock)
            {
                uint count = 0;
                // Connects lazily. A failed connect or a failed list call returns 0, the same as
                // having no clients.
                if (m_conn == null && !Connect())
                {
                    return 0;
                }
                if ((FScipError)FScipLibWrap.fscipListClients(m_conn, hStopEvent, ref count) != FScipError.eNoError)
                {
                    return 0;
                }
                return count;
            }
        }

        public int ScanContent(SM_CONTEXT_IF pContext, ManualResetEvent hStopEvent, ref FScipScanResultCode pResult, ref string sResult)
        {
            // The outputs start as not infected, so every early return leaves them defined.
            pResult = FScipScanResultCode.eNotInfected;
            sResult = "";

            FScipDirectionFlag direction = FScipDirectionFlag.Unknown;
            FScipQuarantine quarantine = FScipQuarantine.DontQuarantine;
            FScipScanType scanType = pContext.GetScanningParams(ref direction, ref quarantine);
            string options = pContext.GetScanOptions();

            byte[] content;
            // The whole object is read into memory before the lock is taken, so a slow read does
            // not hold up other callers.
            if (!ReadContent(pContext, out content))
            {
                return SrcError(SrcErrorEnum.seEvtScanFailed, FScipError.FSCIP_RC_CANNOT_OPEN, ref pResult, ref sResult);
            }

            FScipScanResultCode result = FScipScanResultCode.eNotInfected;
            string info = "";
            byte[] newContent = null;
            string server = null;
            FScipError rc;
            lock (m_lock)
            {
                // There is one try per server plus one: with three servers, a scan is sent at most
                // four times.
                int attempts = m_servers.Count + 1;
                do
                {
                    if (m_conn == null && !Connect())
                    {
                        return SrcError(SrcErrorEnum.seEvtNoEngines, FScipError.FSCIP_RC_SERVICE_NOT_RUNNING, ref pResult, ref sResult);
                    }
                    server = m_conn.Server;
                    // The lock is held during the network call, so scans on one BraveLix run one
                    // at a time.
                    rc = (FScipError)FScipLibWrap.fscipScanContent(m_conn, pContext.GetName(), pContext.GetSource(), pContext.GetDestination(),
                                                                   scanType, direction, options, content, hStopEvent,
                                                                   ref result, ref info, ref newContent);
                    if (rc == FScipError.FSCIP_RC_NETWORK_ERROR)
                    {
                        // the server went away: report it and go on with the first one that answers
                        Report(BraveLixEvents.SM_EVENT_errConnectServer, rc, server, null);
                        Disconnect();
                        // Connect starts again from the first server in the list, so the server
                        // that just failed is chosen again if it now answers.
                        if (!Connect())
                        {
                            return SrcError(SrcErrorEnum.seEvtNoEngines, rc, ref pResult, ref sResult);
                        }
                        // A switch is reported only when the new connection goes to a different
                        // server.
                        if (m_conn.Server != server)
                        {
                            Report(BraveLixEvents.SM_EVENT_warnSwitchServer, FScipError.eNoError, server, m_conn.Server);
                        }
                    }
                }
                while (rc == FScipError.FSCIP_RC_NETWORK_ERROR && --attempts > 0);
                // Checked after the retry loop: a remaining network error, a timeout, an
                // interruption or a bad response type leaves no connection, so the next call
                // reconnects.
                if (rc == FScipError.FSCIP_RC_NETWORK_ERROR || rc == FScipError.FSCIP_RC_SERVICE_TIMEOUT ||
                    rc == FScipError.FSCIP_RC_REQUEST_INTERRUPTED || rc == FScipError.FSCIP_RC_INVALID_RESPONSE_TYPE)
                {
                    // a connection whose reply is late or broken is not used again
                    Disconnect();
                }
            }

            switch (rc)
            {
                case FScipError.eNoError:
                    break;
                // An interruption by the stop event returns E_SHUTDOWN directly, without
                // consulting the action table.
                case FScipError.FSCIP_RC_REQUEST_INTERRUPTED:
                    FSTrace.Trace(FSTrace.SEVR_WARN, "BraveLix.ScanContent('{0}') interrupted by stop event", pContext.GetName());
                    return HResult.E_SHUTDOWN;
                case FScipError.FSCIP_RC_SERVICE_TIMEOUT:
                    return SrcError(SrcErrorEnum.seEvtTimeout, rc, ref pResult, ref sResult);
                case FScipError.FSCIP_RC_DECODE_ERROR:
                    return SrcError(SrcErrorEnum.seEvtDecodingError, rc, ref pResult, ref sResult);
                case FScipError.FSCIP_RC_GENERAL_ERROR:
                case FScipError.FSCIP_RC_INVALID_RESPONSE_TYPE:
                // A network error that remains after every attempt counts as an engine
                // malfunction, like a general error or a bad response type.
                case FScipError.FSCIP_RC_NETWORK_ERROR:
                    return SrcError(SrcErrorEnum.seEvtEngineMailfunction, rc, ref pResult, ref sResult);
                case FScipError.FSCIP_RC_INVALID_PARAMETERS:
                    return SrcError(SrcErrorEnum.seEvtScanFailed, rc, ref pResult, ref sResult);
                default:
                    return SrcError(SrcErrorEnum.seEvtUnknown, rc, ref pResult, ref sResult);
            }

            FSTrace.Trace(FSTrace.SEVR_INFO, "BraveLix.ScanContent('{0}') : {1} '{2}' ({3})", pContext.GetName(), result, info, server);

            // Replacement content from the server is written back to the context; if writing it
            // fails, the scan counts as failed.
            if (newContent != null && !WriteContent(pContext, newContent))
            {
                return SrcError(SrcErrorEnum.seEvtScanFailed, FScipError.FSCIP_RC_DISINFECTION_FAILED, ref pResult, ref sResult);
            }

            pContext.SetServer(server);
            // The object is quarantined only when the server found something and the context asked
            // for detections to be quarantined.
            if (result != FScipScanResultCode.eNotInfected && quarantine == FScipQuarantine.QuarantineDetected)
            {
                pContext.Quarantine(result, info, server);
            }

            pResult = result;
            sResult = info;
            return HResult.S_OK;
        }

        public void Dispose()
        {
            lock (m_lock)
            {
                Disconnect();
                // With the list empty, later calls cannot connect and report no engines.
                m_servers.Clear();
            }
        }

        // Connects to the first server of the list that answers.
        private bool Connect()
        {
            for (int i = 0; i < m_servers.Count; i++)
            {
                string server = m_servers[i];
                // The port is taken after the last colon, so the host part may itself contain
                // colons.
                int colon = server.LastIndexOf(':');
                FScipConnection conn = null;
                FScipError rc = (FScipError)FScipLibWrap.fscipConnect(server.Substring(0, colon), server.Substring(colon + 1), m_clientType, ref conn);
                if (rc == FScipError.eNoError)
                {
                    m_conn = conn;
                    Report(BraveLixEvents.SM_EVENT_ConnectionEstablished, rc, server, null);
                    return true;
                }
                // Each server that does not answer is reported before the next one is tried; an
                // empty list goes straight to errNoMoreServer.
                Report(BraveLixEvents.SM_EVENT_errConnectServer, rc, server, null);
            }
            Report(BraveLixEvents.SM_EVENT_errNoMoreServer, FScipError.FSCIP_RC_SERVICE_NOT_RUNNING, null, null);
            return false;
        }

        private void Disconnect()
        {
            if (m_conn != null)
            {
                FScipLibWrap.fscipDisconnect(m_conn);
                m_conn = null;
            }
        }

        private void Report(BraveLixEvents wType, FScipError rc, string s1, string s2)
        {
            // Only ConnectionEstablished is traced as information; every other event is traced as
            // a warning.
            FSTrace.Trace(wType == BraveLixEvents.SM_EVENT_ConnectionEstablished ? FSTrace.SEVR_INFO : FSTrace.SEVR_WARN, "BraveLix event {0} : {1} '{2}' '{3}'", wType, rc, s1, s2);
            // Copied to a local so that a callback replaced by SetReportEventProc on another
            // thread is read only once.
            ReportEventCallBack cb = m_reportEvent;
            if (cb != null)
            {
                cb(wType, rc, s1, s2);
            }
        }

        // What a scan that could not be done turns into: the action of SrcErrProcessingTable for its kind of error.
        private int SrcError(SrcErrorEnum evt, FScipError rc, ref FScipScanResultCode pResult, ref string sResult)
        {
            SrcErrorActionEnum action;
            string reason;
            switch (evt)
            {
                case SrcErrorEnum.seEvtScanFailed:         action = m_srcErrTable.actScanFailed;         reason = ScanStrErrorMap.SCANRSTR_FAILED; break;
                case SrcErrorEnum.seEvtTimeout:            action = m_srcErrTable.actTimeOut;            reason = ScanStrErrorMap.SCANRSTR_TIMEOUT; break;
                case SrcErrorEnum.seEvtEngineMailfunction: action = m_srcErrTable.actEngineMailfunction; reason = ScanStrErrorMap.SCANRSTR_ENGINE_MALFUNCTION; break;
                case SrcErrorEnum.seEvtNoEngines:          action = m_srcErrTable.actNoEngines;          reason = ScanStrErrorMap.SCANRSTR_NO_SCAN_ENGINES; break;
                case SrcErrorEnum.seEvtDecodingError:      action = m_srcErrTable.actDecodingError;      reason = ScanStrErrorMap.SCANRSTR_DECODING_ERROR; break;
                default:                                   action = m_srcErrTable.actUnknown;            reason = ScanStrErrorMap.SCANRSTR_FAILED; break;
            }
            FSTrace.Trace(FSTrace.SEVR_ERR, "BraveLix scan error {0} ({1}) : action {2}", evt, rc, action);

            switch (action)
            {
                // Repeat scanning leaves the object without a verdict and returns
                // FSCIPC_FAILED_SERVER_CONNECT, so the caller can scan again.
                case SrcErrorActionEnum.seActionRepeatScanning:
                    pResult = FScipScanResultCode.eNotInfected;
                    sResult = "";
                    return HResult.FSCIPC_FAILED_SERVER_CONNECT;
                // Quarantine reports SRC_FAILURE with the reason text, such as SCANRSTR_TIMEOUT
                // for a timeout, and returns S_OK.
                case SrcErrorActionEnum.seActionQuarantine:
                    pResult = FScipScanResultCode.SRC_FAILURE;
                    sResult = reason;
                    return HResult.S_OK;
                // Any other action passes the object as not infected.
                default:
                    pResult = FScipScanResultCode.eNotInfected;
                    sResult = "";
                    return HResult.S_OK;
            }
        }

        private static bool ReadContent(SM_CONTEXT_IF pContext, out byte[] content)
        {
            MemoryStream ms = new MemoryStream();
            byte[] buffer = new byte[READ_CHUNK_SIZE];
            ulong pos = 0;
            ulong read = 0;
            content = null;
            do
            {
                // Reads continue at increasing offsets until a read returns 0 bytes: 100000 bytes
                // take reads of 65536, 34464 and 0. Any failed read fails the whole content.
                if (pContext.ReadStream(pos, buffer, (ulong)buffer.Length, ref read) != HResult.S_OK)
                {
                    return false;
                }
                ms.Write(buffer, 0, (int)read);
                pos += read;
            }
            while (read > 0);
            content = ms.ToArray();
            return true;
        }

        private static bool WriteContent(SM_CONTEXT_IF pContext, byte[] content)
        {
            ulong written = 0;
            ulong pos = 0;
            // The new stream is opened before any chunk is written.
            if (pContext.NewStream() != HResult.S_OK)
            {
                return false;
            }
            while (pos < (ulong)content.Length)
            {
                // Each chunk is at most 64 KiB: 100000 bytes are written as 65536 and then 34464.
                int size = (int)Math.Min((ulong)READ_CHUNK_SIZE, (ulong)content.Length - pos);
                byte[] chunk = new byte[size];
                Array.Copy(content, (long)pos, chunk, 0, size);
                if (pContext.WriteStream(pos, chunk, (ulong)size, ref written) != HResult.S_OK)
                {
                    return false;
                }
                // The position moves by the count the context reports, so after a partial write
                // the rest is sent in the next chunk.
                pos += written;
            }
            // a write of nothing ends the new content
            return pContext.WriteStream(pos, new byte[0], 0, ref written) == HResult.S_OK;
        }
    }
}
