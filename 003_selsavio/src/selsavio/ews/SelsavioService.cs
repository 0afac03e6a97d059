/*
 * Runs on-demand scan tasks as a service process. Execute either answers an internal command
 * directly or passes a task id to an already running instance through ScheduledTaskIdQueue; if no
 * instance takes it, this process becomes the queue server and works through the ids one at a
 * time. Startup opens the management provider session and waits for it, init_scip_interface
 * configures the scanning library from policies, and each task reads its settings, runs the
 * mailbox and public folder processors, writes a report and sends start and stop alerts. Start and
 * stop signals are policy pairs compared with acknowledgement policies, and a pending stop sets
 * the shared gStopEvent. Static fields are shared between the main thread and the provider
 * callbacks running on thread pool threads.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Threading;
using JalviBex.Common;
using JalviBex.AntiVirus.Utils;
using JalviBex.Management;
using System.Configuration.Install;
using System.Diagnostics;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net;

namespace selsavio.ews
{
    /// <summary>
    /// Provider state is kept in static fields so the static provider callbacks can reach it; the
    /// IDisposable implementation only releases tracing.
    /// </summary>
    internal class SelsavioService : SelsavioServiceBase, IDisposable
    {
        #region Public fields

        public const string gServiceName = "SelsavioSvc";
        public const string gServiceDisplayName = "JalviBex Anti-Virus for Microsoft Exchange On-Demand Scanner";
        /// <summary>
        /// Prefix of the session id that Startup builds for the provider.
        /// </summary>
        public const string gAgentOid = "1.3.6.1.4.1.2213.20";
        public static string gVersionString;
        /// <summary>
        /// Null before Startup has run and again after Cleanup clears it.
        /// </summary>
        public static AgentFSMAProvider FSMAProvider
        {
            get
            {
                return gFsmaProvider;
            }
        }
        #endregion

        #region Private fields

        private static AgentFSMAProvider gFsmaProvider = null;
        /// <summary>
        /// Set only when a provider session is open and no stop is pending; ProcessTaskQueue waits
        /// on it before doing any work.
        /// </summary>
        private static ManualResetEvent gFsmaSessionStatus = null;
        /// <summary>
        /// Holds the queue's stop event so that the static CheckIfStopSignaled can set it from a
        /// callback thread.
        /// </summary>
        public static ManualResetEvent gStopEvent = null;
        /// <summary>
        /// Stays null if the tracer could not be created in the constructor, and is passed to the
        /// provider as it is.
        /// </summary>
        private static JalviBex.Common.Tracer trace = null;
        /// <summary>
        /// Created in Startup and cleared in Cleanup.
        /// </summary>
        private SubStat gSubStat = null;
        /// <summary>
        /// Recomputed from the arguments on every Execute call.
        /// </summary>
        private bool gInnerRequest = false;
        #endregion

        #region Constructors
        /// <summary>
        /// FSTrace is initialised first so that every later trace call works; Dispose calls
        /// FSTrace.cleanup to pair with it.
        /// </summary>
        internal SelsavioService()
        {
            ServiceName = gServiceName;

            string module_name = "selsavio";
            string resource_body = "Anti-Virus for Microsoft Exchange";

            FSTrace.init(module_name);

            // A failure to create the tracer is ignored so the service can still be constructed;
            // trace then remains null.
            try
            {
                trace = Tracer.CreateFromModuleName("global", resource_body);
            }
            catch (Exception) { }
        }
        #endregion

        #region Serice-specific methods

        [DllImport("kernel32", EntryPoint = "LoadLibrary")]
        internal static extern IntPtr LoadLibrary(string librayName);

        /// <summary>
        /// Only traces the call and leaves the work to the base class.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            FSTrace.WriteLine(ServiceName + "::OnStart()");
            base.OnStart(args);
        }

        protected override void OnStop()
        {
            FSTrace.WriteLine(ServiceName + "::OnStop()");
            base.OnStop();
        }

        /// <summary>
        /// Returns 0 on every path. Without a task id nothing is done, internal requests are
        /// handled in this process, and any other id is either handed to an existing server or
        /// processed here.
        /// </summary>
        protected override int Execute(string[] args, ManualResetEvent stopEvent)
        {
            gInnerRequest = Program.IsInternalRequest(args);
            string taskId = Program.GetTaskId(args);
            // No task id means there is nothing to run, so the method returns before tracing.
            if (taskId == null)
            {
                return 0;
            }

            FSTrace.WriteLine(ServiceName + String.Format("::Execute(gInnerRequest:'{0}', ID:'{1}')", gInnerRequest, taskId));
            // Internal requests use neither the queue nor the provider session.
            if (gInnerRequest)
            {
                ProcessInnerRequest(taskId);
                return 0;
            }
            else
            {
                // The queue is disposed when this block ends, after processing has finished or the
                // id has been handed over.
                using (ScheduledTaskIdQueue queue = new ScheduledTaskIdQueue())
                {
                    // A true result means another instance accepted the id and this process only
                    // logs that. Otherwise this process starts the server, queues its own id
                    // first, and then processes it together with any ids other instances send in.
                    if (!queue.SendToServer(taskId))
                    {
                        queue.StartServer(stopEvent);
                        queue.EnqueueTaskRequest(taskId);
                        ProcessTaskQueue(queue);
                    }
                    else
                    {
                        FSTrace.Trace(FSTrace.SEVR_INFO, "Request has been sent to existing On-Demand scanner");
                    }
                }
            }

            FSTrace.Trace(FSTrace.SEVR_INFO, "Stopping...");
            return 0;
        }

        /// <summary>
        /// Recurses down the InnerException chain until it reaches null; the outer exception itself
        /// is logged by the caller.
        /// </summary>
        void DumpInnerExceptions(Exception exception)
        {
            if (exception != null)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "InnerException: {0}, {1}", exception.Message, exception.StackTrace);
                DumpInnerExceptions(exception.InnerException);
            }
        }

        /// <summary>
        /// Returns false after logging any exception, and the provider may then be left partly set
        /// up. The stop event is stored first and the session status event is created before the
        /// provider, so callbacks raised while the provider starts can already use both.
        /// </summary>
        bool Startup(ManualResetEvent stopEvent)
        {
            bool ret = false;
            try
            {
                Version asm_ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                gVersionString = asm_ver.ToString(3);

                gStopEvent = stopEvent;
                // TickCount can be negative, so r1 lies between -999 and 999.
                int r1 = (Environment.TickCount % 1000);
                // Multiplication and remainder bind tighter than XOR, so the thread id modulo 1000
                // times r1 is XORed with the process id and then reduced modulo 1000; with thread
                // 5, r1 12 and process 4000 this gives 4000^60 = 3996, so r2 is 996.
                int r2 = (System.Diagnostics.Process.GetCurrentProcess().Id ^ Thread.CurrentThread.ManagedThreadId % 1000 * (r1 % 1000)) % 1000;
                // With the values above the session id becomes gAgentOid followed by ".12.996".
                string session_id = gAgentOid + "." + r1 + "." + r2;

                FSTrace.Trace(FSTrace.SEVR_INFO, "Startup() as {0}", session_id);
                gSubStat = new SubStat();

                gFsmaSessionStatus = new ManualResetEvent(false);
                Localization.init();
                FSAttInfoSupport.init();

                gFsmaProvider = new AgentFSMAProvider(gServiceDisplayName, session_id, OID.Factory.Instance, Session.Factory.Instance, MessagePump.Factory.Instance, Oids4Agent.OIDS4VCH, trace);

                // Handlers are attached before Start so that events raised during Start are not
                // missed.
                gFsmaProvider.OnMessage += new OnMessageDelegate(onMessage);
                gFsmaProvider.OnSession += new FSMAProvider.OnSessionDelegate(onSession);
                gFsmaProvider.Start();
                // If Start already produced a session, the status is set at once; otherwise
                // onSession and its worker set it later.
                if (gFsmaProvider.FSMASession != null)
                {
                    gFsmaSessionStatus.Set();
                    FSTrace.Trace(FSTrace.SEVR_INFO, "FSMASession was opened");
                }
                else
                {
                    FSTrace.Trace(FSTrace.SEVR_WARN, "FSMASession was not opened");
                }

                // Paired with ftrCleanup in Cleanup.
                AgentSupport.ftrInit();

                ret = true;
            }
            catch (Exception x)
            {
                ret = false;
                FSTrace.Trace(FSTrace.SEVR_ERR, "Startup() Failed: {0}, {1}", x.Message, x.StackTrace);
                DumpInnerExceptions(x.InnerException);
            }
            return ret;
        }

        /// <summary>
        /// Acknowledges any pending start and stop signals while the provider still exists, so they
        /// do not count as pending on the next run, and then releases the provider and libraries.
        /// An exception skips the remaining releases, but the fields are still cleared and
        /// StopSignal is still called.
        /// </summary>
        void Cleanup()
        {
            try
            {
                FSTrace.Trace(FSTrace.SEVR_INFO, "Cleanup()");
                // This must come before the provider is disposed because the acknowledgements are
                // written through its session.
                AckStartSignal();
                AckStopSignal();
                gFsmaSessionStatus.Reset();
                gFsmaProvider.Dispose();

                AgentSupport.ftrCleanup();
                FSAttInfoSupport.cleanup();
                BraveLixLibWrap.dfsm_Destroy();
            }
            catch (Exception x)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "Cleanup() Failed: {0}", x.Message);
            }
            gFsmaProvider = null;
            gSubStat = null;
            StopSignal();
        }

        /// <summary>
        /// Reacts only to policy change messages. Each changed OID that matches either stop signal,
        /// compared case-insensitively, queues one onSessionThreadProc, so a message that changes
        /// both queues two work items.
        /// </summary>
        private static void onMessage(IMessage msg)
        {
            if (msg.ID == FSMAMessageIDs.PolicyChanged)
            {
                foreach (IOID o in msg.ChangedPolicies)
                {
                    OID changedPolicy = (OID)o;
                    string oidAsString = changedPolicy.ToString();
                    if (string.Compare(oidAsString, Oids4Agent.OID_msexagnt_operationsOdsStopSignal, true) == 0 ||
                        string.Compare(oidAsString, Oids4Agent.OID_msexagnt_operationsOdsExStopSignal, true) == 0)
                    {
                        FSTrace.Trace(FSTrace.SEVR_INFO, "Got stop signal");
                        ThreadPool.QueueUserWorkItem(new WaitCallback(onSessionThreadProc));
                    }
                }
            }
        }

        /// <summary>
        /// The status is reset on every session change. If the session closed it stays reset, so
        /// the wait in ProcessTaskQueue keeps blocking; if the session was established, a pool
        /// worker decides whether to set it.
        /// </summary>
        private static void onSession()
        {
            gFsmaSessionStatus.Reset();
            if (gFsmaProvider.FSMASession == null)
            {
                FSTrace.Trace(FSTrace.SEVR_WARN, "FSMA session has been closed");
                return;
            }
            FSTrace.Trace(FSTrace.SEVR_INFO, "FSMA session has been established");
            ThreadPool.QueueUserWorkItem(new WaitCallback(onSessionThreadProc));
        }

        /// <summary>
        /// Sets the session status only when a session exists and no stop is pending. When a stop
        /// is pending, CheckIfStopSignaled sets gStopEvent instead, which releases the same wait
        /// through its stop handle.
        /// </summary>
        internal static void onSessionThreadProc(object state)
        {
            try
            {
                if (gFsmaProvider.FSMASession == null)
                {
                    return;
                }

                if (!CheckIfStopSignaled(false))
                {
                    gFsmaSessionStatus.Set();
                }
            }
            catch (Exception x)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "onSessionThreadProc Failed: {0}", x.Message);
            }
        }

        /// <summary>
        /// Checks two signal/ack pairs, the ordinary one and the Ex one. A signal is pending when
        /// its string differs from its ack, ignoring case; for example signal "7" with ack "6" is
        /// pending, and with bAck the "7" is written to the ack so the next check returns false. If
        /// either pair is pending the result is true and gStopEvent is set. An exception ends the
        /// check with the result reached so far.
        /// </summary>
        static bool CheckIfStopSignaled(bool bAck)
        {
            bool ret = false;
            try
            {
                ISession session = gFsmaProvider.FSMASession;
                // Without a session the result is false and no event is touched.
                if (session == null)
                {
                    FSTrace.Trace(FSTrace.SEVR_INFO, "session is NULL");
                    return ret;
                }

                string stopSignal = null;
                using (IPolicy policy = session.ReadPolicy(Oids4Agent.OID_msexagnt_operationsOdsStopSignal))
                {
                    stopSignal = policy.AsString;
                }
                // Null becomes an empty string so the comparison works, and a null signal with a
                // null ack counts as equal.
                if (stopSignal == null)
                {
                    stopSignal = "";
                }

                string ackStop;
                using (IPolicy policy = session.ReadPolicy(Oids4Agent.OID_msexagnt_operationsOdsStopAck))
                {
                    ackStop = policy.AsString;
                    if (ackStop == null)
                    {
                        ackStop = "";
                    }
                    if (string.Compare(stopSignal, ackStop, true) != 0)
                    {
                        ret = true;
                        if (bAck)
                        {
                            session.WritePolicy(Oids4Agent.OID_msexagnt_operationsOdsStopAck, stopSignal);
                            FSTrace.Trace(FSTrace.SEVR_INFO, "WritePolicy({0},{1})", Oids4Agent.OID_msexagnt_operationsOdsStopAck, stopSignal);
                        }
                    }
                }

                // The Ex pair is checked even when the first pair is already pending, so with bAck
                // both acks get written.
                using (IPolicy policy = session.ReadPolicy(Oids4Agent.OID_msexagnt_operationsOdsExStopSignal))
                {
                    stopSignal = policy.AsString;
                }
                if (stopSignal == null)
                {
                    stopSignal = "";
                }

                using (IPolicy policy = session.ReadPolicy(Oids4Agent.OID_msexagnt_operationsOdsExStopAck))
                {
                    ackStop = policy.AsString;
                    if (ackStop == null)
                    {
                        ackStop = "";
                    }
                    if (string.Compare(stopSignal, ackStop, true) != 0)
                    {
                        ret = true;
                        if (bAck)
                        {
                            session.WritePolicy(Oids4Agent.OID_msexagnt_operationsOdsExStopAck, stopSignal);
                            FSTrace.Trace(FSTrace.SEVR_INFO, "WritePolicy({0},{1})", Oids4Agent.OID_msexagnt_operationsOdsExStopAck, stopSignal);
                        }
                    }
                }

                // The stop event is only ever set here, never reset.
                if (ret)
                {
                    if (gStopEvent != null)
                    {
                        gStopEvent.Set();
                    }
                }
            }
            catch (Exception)
            {
            }
            FSTrace.Trace(FSTrace.SEVR_INFO, "CheckIfStopSignaled : {0}", ret);
            return ret;
        }

        /// <summary>
        /// Uses the same signal/ack scheme for the start pairs, but it sets no event and only
        /// reports the result and optionally writes the acks.
        /// </summary>
        static bool CheckIfStartSignaled(bool bAck)
        {
            bool ret = false;
            try
            {
                ISession session = gFsmaProvider.FSMASession;
                if (session == null)
                {
                    return ret;
                }

                string startSignal = null;

                using (IPolicy policy = session.ReadPolicy(Oids4Agent.OID_msexagnt_operationsOdsStartSignal))
                {
                    startSignal = policy.AsString;
                }
                if (startSignal == null)
                {
                    startSignal = "";
                }

                string ackStart;
                using (IPolicy policy = session.ReadPolicy(Oids4Agent.OID_msexagnt_operationsOdsStartAck))
                {
                    ackStart = policy.AsString;
                    if (ackStart == null)
                    {
                        ackStart = "";
                    }
                    if (string.Compare(startSignal, ackStart, true) != 0)
                    {
                        ret = true;
                        if (bAck)
                        {
                            session.WritePolicy(Oids4Agent.OID_msexagnt_operationsOdsStartAck, startSignal);
                            FSTrace.Trace(FSTrace.SEVR_INFO, "WritePolicy({0},{1})", Oids4Agent.OID_msexagnt_operationsOdsStartAck, startSignal);
                        }
                    }
                }

                using (IPolicy policy = session.ReadPolicy(Oids4Agent.OID_msexagnt_operationsOdsExStartSignal))
                {
                    startSignal = policy.AsString;
                }
                if (startSignal == null)
                {
                    startSignal = "";
                }

                using (IPolicy policy = session.ReadPolicy(Oids4Agent.OID_msexagnt_operationsOdsExStartAck))
                {
                    ackStart = policy.AsString;
                    if (ackStart == null)
                    {
                        ackStart = "";
                    }
                    if (string.Compare(startSignal, ackStart, true) != 0)
                    {
                        ret = true;
                        if (bAck)
                        {
                            session.WritePolicy(Oids4Agent.OID_msexagnt_operationsOdsExStartAck, startSignal);
                            FSTrace.Trace(FSTrace.SEVR_INFO, "WritePolicy({0},{1})", Oids4Agent.OID_msexagnt_operationsOdsExStartAck, startSignal);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            FSTrace.Trace(FSTrace.SEVR_INFO, "CheckIfStartSignaled : {0}", ret);
            return ret;
        }

        /// <summary>
        /// Writes the stop acks so that the pending stop signals are cleared.
        /// </summary>
        private bool AckStopSignal()
        {
            FSTrace.Trace(FSTrace.SEVR_INFO, "ackStopSignal()");
            return CheckIfStopSignaled(true);
        }

        /// <summary>
        /// Writes the start acks so that the pending start signals are cleared.
        /// </summary>
        private bool AckStartSignal()
        {
            FSTrace.Trace(FSTrace.SEVR_INFO, "ackStartSignal()");
            return CheckIfStartSignaled(true);
        }

        /// <summary>
        /// A non-empty task id sends the scheduled alert carrying that id, while a null or empty id
        /// sends the manual alert.
        /// </summary>
        void SendStartAlert(string scheduledTaskId)
        {
            bool bAutoExchange = !String.IsNullOrEmpty(scheduledTaskId);
            if (bAutoExchange)
            {
                gFsmaProvider.SendAlert(AlertSeverity.REPORT_INFO, AgentAlerts.infoScheduledScanningStarted, scheduledTaskId);
            }
            else
            {
                gFsmaProvider.SendAlert(AlertSeverity.REPORT_INFO, AgentAlerts.infoManualScanningStarted);
            }
        }
        /// <summary>
        /// Chooses one of six alerts: an abort takes precedence over the result, then success or
        /// failure is reported, and the scheduled variants add the task id. Duration makes the span
        /// positive even if the clock moved back; a start at 10:00:00 and a stop at 10:05:30 report
        /// "00:05:30".
        /// </summary>
        void SendStopAlert(string scheduledTaskId, bool bAborted, bool bResult, DateTime startTime, DateTime stopTime)
        {
            bool bAutoExchange = !String.IsNullOrEmpty(scheduledTaskId);

            TimeSpan period = stopTime.Subtract(startTime);
            period = period.Duration();

            if (bAborted)
            {
                if (bAutoExchange)
                {
                    gFsmaProvider.SendAlert(AlertSeverity.REPORT_WARN, AgentAlerts.warnScheduledScanningAborted, startTime.ToString(), stopTime.ToString(), period.ToString(), scheduledTaskId);
                }
                else
                {
                    gFsmaProvider.SendAlert(AlertSeverity.REPORT_WARN, AgentAlerts.warnManualScanningAborted, startTime.ToString(), stopTime.ToString(), period.ToString());
                }
            }
            else
            {
                if (bResult)
                {
                    if (bAutoExchange)
                    {
                        gFsmaProvider.SendAlert(AlertSeverity.REPORT_INFO, AgentAlerts.infoScheduledScanningFinished, startTime.ToString(), stopTime.ToString(), period.ToString(), scheduledTaskId);
                    }
                    else
                    {
                        gFsmaProvider.SendAlert(AlertSeverity.REPORT_INFO, AgentAlerts.infoManualScanningFinished, startTime.ToString(), stopTime.ToString(), period.ToString());
                    }
                }
                else
                {
                    if (bAutoExchange)
                    {
                        gFsmaProvider.SendAlert(AlertSeverity.REPORT_ERR, AgentAlerts.errScheduledScanningFailed, startTime.ToString(), stopTime.ToString(), period.ToString(), scheduledTaskId);
                    }
                    else
                    {
                        gFsmaProvider.SendAlert(AlertSeverity.REPORT_ERR, AgentAlerts.errManualScanningFailed, startTime.ToString(), stopTime.ToString(), period.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Begins with built-in defaults and replaces each one whose policy has a value in the
        /// session. With no session the defaults are kept, and after an exception the values
        /// already read are kept. The result is then passed to dfsm_Init.
        /// </summary>
        void init_scip_interface()
        {
            string host_name = "127.0.0.1";
            string port = "18971";
            bool is_local = true;
            ulong time_out = 900;
            ulong recv_time_out = 600;
            ulong max_memory_usage = 1024;
            // "temp" is appended to the directory string without adding a separator.
            string work_directory = AgentSupport.GetCurrentDirectory() + "temp";

            try
            {
                ISession session = gFsmaProvider.FSMASession;
                if (session != null)
                {
                    // host_name
                    using (IPolicy p = session.ReadPolicy(Settings.getOid("1.100.70.10")))
                    {
                        if (p.AsString != null)
                        host_name = p.AsString;
                    }

                    // port
                    using (IPolicy p = session.ReadPolicy(Settings.getOid("1.100.70.20")))
                    {
                        if (p.AsString != null)
                        port = p.AsString;
                    }

                    // is_local
                    using (IPolicy p = session.ReadPolicy(Settings.getOid("1.100.70.30")))
                    {
                        // Any positive value turns local mode on, and zero or a negative value
                        // turns it off.
                        if (p.AsInt32 != null)
                        is_local = p.AsInt32.Value > 0;
                    }

                    // max_memory_usage
                    using (IPolicy p = session.ReadPolicy(Settings.getOid("1.100.70.40")))
                    {
                        if (p.AsUInt32 != null)
                        {
                            max_memory_usage = p.AsUInt32.Value;
                        }
                    }

                    // time_out
                    using (IPolicy p = session.ReadPolicy(Settings.getOid("1.100.70.60")))
                    {
                        if (p.AsUInt32 != null)
                        {
                            time_out = p.AsUInt32.Value;
                        }
                    }

                    // recv_time_out
                    using (IPolicy p = session.ReadPolicy(Settings.getOid("1.100.70.50")))
                    {
                        if (p.AsUInt32 != null)
                        {
                            recv_time_out = p.AsUInt32.Value;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            FSTrace.Trace(FSTrace.SEVR_INFO, "ScipSettings:");
            FSTrace.Trace(FSTrace.SEVR_INFO, "server    : {0}", host_name);
            FSTrace.Trace(FSTrace.SEVR_INFO, "port      : {0}", port);
            FSTrace.Trace(FSTrace.SEVR_INFO, "localMode : {0}", is_local);
            FSTrace.Trace(FSTrace.SEVR_INFO, "timeout   : {0}", time_out);
            FSTrace.Trace(FSTrace.SEVR_INFO, "rtimeout  : {0}", recv_time_out);
            FSTrace.Trace(FSTrace.SEVR_INFO, "maxmem    : {0}", max_memory_usage);
            FSTrace.Trace(FSTrace.SEVR_INFO, "temp      : {0}", work_directory);

            // The memory setting is multiplied by 1024 before it is passed, so the default of 1024
            // becomes 1048576.
            int result = BraveLixLibWrap.dfsm_Init(2, host_name, port, time_out, recv_time_out, is_local, 0, max_memory_usage * 1024, work_directory, null);
            FSTrace.Trace(FSTrace.SEVR_INFO, "dfsm_Init() result : {0}", result);
            // The error action table is installed only when initialisation returns 0; tasks are
            // processed either way.
            if (result == 0)
            {
                // Most scan errors let the item pass, a missing engine repeats the scan, and a
                // decoding error quarantines the item.
                SrcErrorActionTable sea = new SrcErrorActionTable();

                sea.actScanFailed = SrcErrorActionEnum.seActionPassThrough;
                sea.actTimeOut = SrcErrorActionEnum.seActionPassThrough;
                sea.actEngineMailfunction = SrcErrorActionEnum.seActionPassThrough;
                sea.actNoEngines = SrcErrorActionEnum.seActionRepeatScanning;
                sea.actDecodingError = SrcErrorActionEnum.seActionQuarantine;
                sea.actUnknown = SrcErrorActionEnum.seActionPassThrough;
                BraveLixLibWrap.dfsm_SrcErrorActionTable(sea);
            }
        }

        /// <summary>
        /// Main loop of the server instance. Certificate validation is installed for the whole
        /// process while tasks run and is removed at the end, and Cleanup and StopServer run
        /// whether or not any task ran.
        /// </summary>
        void ProcessTaskQueue(ScheduledTaskIdQueue queue)
        {
            // Accepts a server certificate only when there are no policy errors.
            ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(validate_server_sertificate);

            // If Startup fails the wait is skipped with -1 and the method goes straight to
            // cleanup.
            bool started = Startup(queue.StopEvent);

            // wait to connect to FSM server
            int stopevent = started ? WaitHandle.WaitAny(new WaitHandle[] { gFsmaSessionStatus, queue.StopEvent}) : -1;

            //do real stuff here if got FSMA session
            if (stopevent == 0)
            {
                init_scip_interface();

                FSTrace.Trace(FSTrace.SEVR_INFO, "Processing is started...");

                string scheduledTaskId = null;
                // The loop ends when Peek returns null. The id stays in the queue while its task
                // runs and is removed by DequeueTaskRequest afterwards.
                while ((scheduledTaskId = queue.PeekTaskRequest(60000)) != null)
                {
                    bool bResult = false;
                    var startTime = DateTime.Now;
                    var stopTime = DateTime.Now;
                    bool bAborted = false;

                    try
                    {
                        SendStartAlert(scheduledTaskId);

                        FSTrace.Trace(FSTrace.SEVR_INFO, "-- ProcessTaskRequest(scheduledTaskId:'{0}')", scheduledTaskId);
                        // With null settings nothing is scanned, and the loop goes on to send a
                        // failure or abort alert.
                        Settings settings = Settings.GetSettings(gFsmaProvider, scheduledTaskId);
                        if (settings != null)
                        {
                            // dump all settings , once they have been read
                            settings.dump();

                            Statistics statistics = Statistics.CreateInstance(gFsmaProvider, scheduledTaskId, settings.TaskName);

                            try
                            {
                                // If the agent is not up, setting the stop event marks this task
                                // as aborted, and later waits on the event see the stop.
                                if (Program.IsAgentUp())
                                {
                                    bResult = ProcessTaskRequest(settings, statistics, queue.StopEvent);
                                }
                                else
                                {
                                    queue.StopEvent.Set();
                                    bResult = false;
                                }

                                // WaitOne(0) polls the stop event without blocking.
                                bAborted = queue.StopEvent.WaitOne(0);
                                stopTime = DateTime.Now;
                                SCAN_STATUS status = SCAN_STATUS.ssODSSuccessful;
                                // An empty id selects the ODS statuses and any other id the SODS
                                // ones. The result counts as successful only when both the mailbox
                                // and public folder scanned counts match their to-scan counts; for
                                // example MB 100/100 with PF 40/42 gives successful with errors.
                                if (String.IsNullOrEmpty(scheduledTaskId))
                                {
                                    status = bAborted ? SCAN_STATUS.ssODSAborted : (statistics.MB.EntriesScanned == statistics.MB.EntriesToScan && statistics.PF.EntriesScanned == statistics.PF.EntriesToScan ?
                                                SCAN_STATUS.ssODSSuccessful : SCAN_STATUS.ssODSSuccessfulWithErrors);
                                }
                                else
                                {
                                    status = bAborted ? SCAN_STATUS.ssSODSAborted : (statistics.MB.EntriesScanned == statistics.MB.EntriesToScan && statistics.PF.EntriesScanned == statistics.PF.EntriesToScan ?
                                                SCAN_STATUS.ssSODSSuccessful : SCAN_STATUS.ssSODSSuccessfulWithErrors);
                                }

                                statistics.Report.CreateReport(gFsmaProvider, startTime, stopTime, status, settings, statistics);
                            }
                            finally
                            {
                                // The statistics are disposed even if the scan or the report
                                // throws.
                                if (statistics != null)
                                {
                                    ((IDisposable)statistics).Dispose();
                                }
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        bResult = false;
                        FSTrace.Trace(FSTrace.SEVR_ERR, "ProcessTaskRequest() Failed: {0}, {1}", x.Message, x.StackTrace);
                    }
                    // The id is removed after every attempt, including failed ones. The stop time
                    // and abort flag are read again so that the alert reflects the state after the
                    // report.
                    queue.DequeueTaskRequest();
                    stopTime = DateTime.Now;
                    bAborted = queue.StopEvent.WaitOne(0);
                    SendStopAlert(scheduledTaskId, bAborted, bResult, startTime, stopTime);
                }
            }

            FSTrace.Trace(FSTrace.SEVR_INFO, "Stopping");
            Cleanup();

            queue.StopServer();

            ServicePointManager.ServerCertificateValidationCallback = null;
        }

        /// <summary>
        /// Constructing the two processors is the only step that starts them here, after which the
        /// method blocks until both DoneEvents are set. It returns true whenever the wait
        /// completes, and the caller detects an abort from the stop event; exceptions propagate to
        /// the caller's catch.
        /// </summary>
        bool ProcessTaskRequest(Settings settings, Statistics statistics, ManualResetEvent stopEvent)
        {
            FSTrace.Trace(FSTrace.SEVR_INFO, "ProcessTaskRequest begin");
            MbxProcessor mbxWorker = new MbxProcessor(settings, statistics, stopEvent);
            PfProcessor pfWorker = new PfProcessor(settings, statistics, stopEvent);

            WaitHandle[] doneEvents = { mbxWorker.DoneEvent, pfWorker.DoneEvent };

            FSTrace.Trace(FSTrace.SEVR_INFO, "ProcessTaskRequest wait end of task");
            WaitHandle.WaitAll(doneEvents);
            FSTrace.Trace(FSTrace.SEVR_INFO, "ProcessTaskRequest done");

            mbxWorker.Dispose();
            pfWorker.Dispose();

            return true;
        }

        /// <summary>
        /// Returns true only when the TLS handshake reported no SslPolicyErrors.
        /// </summary>
        private static bool validate_server_sertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Recognises one command: the internal request prefix followed by "ENUM_PUBLIC_FOLDERS_".
        /// The trimmed remainder is the fqdn, so " srv1 " becomes "srv1", and the public folder
        /// list for it is written to PublicFolderList.txt in the current directory. An empty
        /// remainder does nothing, and exceptions are ignored so the validation callback is still
        /// cleared.
        /// </summary>
        void ProcessInnerRequest(string request)
        {
            ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(validate_server_sertificate);

            FSTrace.Trace(FSTrace.SEVR_INFO, "ProcessInnerRequest()");
            try
            {
                if (String.IsNullOrEmpty(request))
                {
                    FSTrace.Trace(FSTrace.SEVR_WARN, "request is empty");
                }
                else
                {
                    string getPfListRequest = Program.m_InternalRequest + "ENUM_PUBLIC_FOLDERS_";
                    if (request.StartsWith(getPfListRequest))
                    {
                        string fqdn = request.Remove(0, getPfListRequest.Length).Trim();
                        if (!String.IsNullOrEmpty(fqdn))
                        {
                            string fileName = AgentSupport.GetCurrentDirectory() + "PublicFolderList.txt";
                            using (PfProcessor proc = new PfProcessor())
                            {
                                proc.EnumPublicFolders2File(fqdn, fileName);
                            }
                        }
                    }
                    else
                     {
                         FSTrace.Trace(FSTrace.SEVR_WARN, "Unknown command");
                     }
                }
            }
            catch (Exception) { }
            ServicePointManager.ServerCertificateValidationCallback = null;
        }

        /// <summary>
        /// Releases only the tracing that the constructor initialised.
        /// </summary>
        void IDisposable.Dispose()
        {
            FSTrace.cleanup();
        }

        #endregion
    }
}
