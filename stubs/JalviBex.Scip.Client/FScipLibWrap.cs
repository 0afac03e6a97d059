// Stand-in for the vendor's scanning-engine client library (JalviBex.Scip.Client): the library calls.
// It talks to the content-scanner server over TCP with FScipMessage: HELLO (client registration), SCAN (one object,
// its options and bytes; the reply carries the verdict, the detection info and, when disinfected, the new content)
// and CLIENTS (how many clients the server serves).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Severity = JalviBex.Management.Ftrlibm.FScipTrace.SeverityLevel;

namespace JalviBex.Scip.Client
{
    // An open connection to one content-scanner server ("host:port").
    public sealed class FScipConnection
    {
        internal TcpClient Client;
        internal NetworkStream Stream;

        public string Server { get; internal set; }
    }

    public static class FScipLibWrap
    {
        const UInt16 FSCIPC_LOWEST_VERSION = 256;
        const UInt16 FSCIPC_HIGHEST_VERSION = 263;
        const int STOP_CHECKING_INTERVAL = 3000;    // ms between checks of the caller's stop event

        private static readonly object s_lock = new object();
        private static bool s_initialized = false;
        private static Dictionary<FScipLibOptions, object> s_options = new Dictionary<FScipLibOptions, object>();
        private static TextWriter s_trace = null;
        private static int s_traceLevel = 0;
        private static bool s_traceFlush = false;

        public static int fscipLibraryInit(UInt16 version, ref FSCIPCDATA data)
        {
            data.highest_version = FSCIPC_HIGHEST_VERSION;
            if (version < FSCIPC_LOWEST_VERSION || version > FSCIPC_HIGHEST_VERSION)
            {
                Trace(Severity.Error, "fscipLibraryInit({0}): unsupported version", version);
                return (int)FScipError.eScipUnsupportedVersion;
            }
            lock (s_lock)
            {
                data.version = version;
                s_initialized = true;
            }
            Trace(Severity.Info, "fscipLibraryInit({0})", version);
            return (int)FScipError.eNoError;
        }

        public static int fscipLibraryTerm()
        {
            lock (s_lock)
            {
                if (!s_initialized)
                    return (int)FScipError.FSCIP_RC_NOT_INITIALIZED;
                s_initialized = false;
                s_options.Clear();
            }
            Trace(Severity.Info, "fscipLibraryTerm()");
            return (int)FScipError.eNoError;
        }

        // Option/value pairs up to OPT_END; OPT_TEMP_DIR takes a string, the others a number.
        public static int fscipSetLibraryOptions(params object[] options)
        {
            lock (s_lock)
            {
                if (!s_initialized)
                    return (int)FScipError.FSCIP_RC_NOT_INITIALIZED;
                int i = 0;
                while (i < options.Length && !(options[i] is FScipLibOptions && (FScipLibOptions)options[i] == FScipLibOptions.OPT_END))
                {
                    if (!(options[i] is FScipLibOptions) || i + 1 >= options.Length)
                        throw new FScipException(FScipError.FSCIP_RC_INVALID_CONFIG_PARAMETERS, "option list is not made of option/value pairs ended by OPT_END");
                    FScipLibOptions opt = (FScipLibOptions)options[i];
                    object value = options[i + 1];
                    if ((opt == FScipLibOptions.OPT_TEMP_DIR) ? (value != null && !(value is string)) : !(value is int))
                        throw new FScipException(FScipError.FSCIP_RC_INVALID_CONFIG_PARAMETERS, "bad value for " + opt);
                    s_options[opt] = value;
                    Trace(Severity.Debug, "option {0} = {1}", opt, value);
                    i += 2;
                }
            }
            return (int)FScipError.eNoError;
        }

        // Writes the library's own trace to fileName: level is a mask of FScipTrace.SeverityLevel.
        public static int fscipSetTrace(string fileName, int level, int append, int flush)
        {
            lock (s_lock)
            {
                if (s_trace != null)
                    s_trace.Close();
                s_trace = null;
                s_traceLevel = level;
                s_traceFlush = flush != 0;
                if (!string.IsNullOrEmpty(fileName) && level != 0)
                {
                    try
                    {
                        s_trace = new StreamWriter(fileName, append != 0);
                    }
                    catch (Exception)
                    {
                        return (int)FScipError.FSCIP_RC_FILE_NOT_FOUND;
                    }
                }
            }
            Trace(Severity.Info, "fscipSetTrace('{0}', {1})", fileName, level);
            return (int)FScipError.eNoError;
        }

        public static int fscipConnect(string host, string service, UInt16 clientType, ref FScipConnection connection)
        {
            connection = null;
            if (!s_initialized)
                return (int)FScipError.FSCIP_RC_NOT_INITIALIZED;
            int port;
            if (string.IsNullOrEmpty(host) || !int.TryParse(service, out port) || port <= 0 || port > 65535)
                return (int)FScipError.FSCIP_RC_INVALID_URL;

            FScipConnection conn = new FScipConnection();
            conn.Server = host + ":" + port;
            try
            {
                conn.Client = new TcpClient();
                IAsyncResult ar = conn.Client.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(OptionSeconds(FScipLibOptions.OPT_SCIP_OP_TIMEOUT) * 1000, false))
                {
                    conn.Client.Close();
                    Trace(Severity.Error, "connect {0}: timeout", conn.Server);
                    return (int)FScipError.FSCIP_RC_SERVICE_TIMEOUT;
                }
                conn.Client.EndConnect(ar);
                conn.Stream = conn.Client.GetStream();
                conn.Stream.ReadTimeout = conn.Stream.WriteTimeout = OptionSeconds(FScipLibOptions.OPT_SCIP_OP_TIMEOUT) * 1000;

                FScipMessage hello = new FScipMessage("HELLO SCIP/1.0");
                hello["Client-Type"] = clientType.ToString();
                hello["Version"] = FSCIPC_HIGHEST_VERSION.ToString();
                hello.Write(conn.Stream);
                FScipMessage reply = FScipMessage.Read(conn.Stream);
                int rc = ReplyError(reply);
                if (rc != (int)FScipError.eNoError)
                {
                    conn.Client.Close();
                    return rc;
                }
            }
            catch (Exception e)
            {
                if (conn.Client != null)
                    conn.Client.Close();
                Trace(Severity.Error, "connect {0}: {1}", conn.Server, e.Message);
                return (int)((e is SocketException) ? FScipError.FSCIP_RC_SERVICE_NOT_RUNNING : FScipError.FSCIP_RC_NETWORK_ERROR);
            }
            Trace(Severity.Info, "connected to {0}", conn.Server);
            connection = conn;
            return (int)FScipError.eNoError;
        }

        public static int fscipDisconnect(FScipConnection connection)
        {
            if (connection == null || connection.Client == null)
                return (int)FScipError.FSCIP_RC_INVALID_HANDLE;
            try
            {
                new FScipMessage("QUIT SCIP/1.0").Write(connection.Stream);
            }
            catch (Exception)
            {
            }
            connection.Client.Close();
            connection.Client = null;
            Trace(Severity.Info, "disconnected from {0}", connection.Server);
            return (int)FScipError.eNoError;
        }

        // Sends one object to the server. newContent is set when the server changed (disinfected) it.
        public static int fscipScanContent(FScipConnection connection, string name, string source, string destination,
                                           FScipScanType scanType, FScipDirectionFlag direction, string options,
                                           byte[] content, WaitHandle stopEvent,
                                           ref FScipScanResultCode result, ref string info, ref byte[] newContent)
        {
            result = FScipScanResultCode.eNotInfected;
            info = "";
            newContent = null;
            if (connection == null || connection.Client == null)
                return (int)FScipError.FSCIP_RC_INVALID_HANDLE;

            FScipMessage request = new FScipMessage("SCAN SCIP/1.0");
            request["Name"] = name ?? "";
            request["Source"] = source ?? "";
            request["Destination"] = destination ?? "";
            request["Scan-Type"] = ((int)scanType).ToString();
            request["Direction"] = ((int)direction).ToString();
            request["Options"] = options ?? "";
            request.Content = content ?? new byte[0];

            FScipMessage reply;
            int rc = Transact(connection, request, FScipLibOptions.OPT_SCAN_CONTENT_TIMEOUT, stopEvent, out reply);
            if (rc != (int)FScipError.eNoError)
                return rc;

            result = (FScipScanResultCode)int.Parse(reply["Result"] ?? "0");
            info = reply["Info"] ?? "";
            if (reply["Modified"] == "1")
                newContent = reply.Content;
            Trace(Severity.Info, "scan '{0}' ({1} bytes) on {2}: {3} '{4}'", name, request.Content.Length, connection.Server, result, info);
            return (int)FScipError.eNoError;
        }

        public static int fscipListClients(FScipConnection connection, WaitHandle stopEvent, ref UInt32 count)
        {
            count = 0;
            if (connection == null || connection.Client == null)
                return (int)FScipError.FSCIP_RC_INVALID_HANDLE;
            FScipMessage reply;
            int rc = Transact(connection, new FScipMessage("CLIENTS SCIP/1.0"), FScipLibOptions.OPT_LIST_CLIENTS_TIMEOUT, stopEvent, out reply);
            if (rc == (int)FScipError.eNoError)
                count = UInt32.Parse(reply["Clients"] ?? "0");
            return rc;
        }

        private static int Transact(FScipConnection connection, FScipMessage request, FScipLibOptions timeoutOption, WaitHandle stopEvent, out FScipMessage reply)
        {
            reply = null;
            try
            {
                request.Write(connection.Stream);
                DateTime deadline = DateTime.UtcNow.AddSeconds(OptionSeconds(timeoutOption));
                while (!connection.Client.Client.Poll(STOP_CHECKING_INTERVAL * 1000, SelectMode.SelectRead))
                {
                    if (stopEvent != null && stopEvent.WaitOne(0, false))
                        return (int)FScipError.FSCIP_RC_REQUEST_INTERRUPTED;
                    if (DateTime.UtcNow > deadline)
                    {
                        Trace(Severity.Error, "{0}: no reply in time", connection.Server);
                        return (int)FScipError.FSCIP_RC_SERVICE_TIMEOUT;
                    }
                }
                reply = FScipMessage.Read(connection.Stream);
            }
            catch (Exception e)
            {
                Trace(Severity.Error, "{0}: {1}", connection.Server, e.Message);
                return (int)FScipError.FSCIP_RC_NETWORK_ERROR;
            }
            return ReplyError(reply);
        }

        // "SCIP/1.0 200 OK"; 400 a request the server refused, 422 content it could not decode, 500 an engine failure.
        private static int ReplyError(FScipMessage reply)
        {
            if (reply == null)
                return (int)FScipError.FSCIP_RC_NETWORK_ERROR;
            string[] parts = reply.StartLine.Split(' ');
            string status = parts.Length > 1 ? parts[1] : "";
            switch (status)
            {
                case "200": return (int)FScipError.eNoError;
                case "400": return (int)FScipError.FSCIP_RC_INVALID_PARAMETERS;
                case "422": return (int)FScipError.FSCIP_RC_DECODE_ERROR;
                case "500": return (int)FScipError.FSCIP_RC_GENERAL_ERROR;
            }
            return (int)FScipError.FSCIP_RC_INVALID_RESPONSE_TYPE;
        }

        private static int OptionSeconds(FScipLibOptions opt)
        {
            object value;
            lock (s_lock)
            {
                if (s_options.TryGetValue(opt, out value) && value is int && (int)value > 0)
                    return (int)value;
            }
            return 1800;
        }

        private static void Trace(Severity level, string format, params object[] args)
        {
            lock (s_lock)
            {
                if (s_trace == null || (s_traceLevel & (int)level) == 0)
                    return;
                s_trace.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, string.Format(format, args));
                if (s_traceFlush)
                    s_trace.Flush();
            }
        }
    }
}
