using System;
using System.IO;
using System.ServiceProcess;
using JalviBex.AntiVirus.Utils;

namespace selsavio.ews
{
    static class Program
    {
        // requests of the product's own components: m_InternalRequest + "ENUM_PUBLIC_FOLDERS_" + e-mail address
        internal const string m_InternalRequest = "SELSAVIO_INTERNAL_REQUEST_";

        // task argument of the manual on-demand scan
        internal const string m_ManualScan = "/ods";

        /// <summary>
        /// selsavio.exe /ods : manual on-demand scan
        /// selsavio.exe taskId : scheduled task
        /// selsavio.exe SELSAVIO_INTERNAL_REQUEST_... : internal request
        /// Started by a service host (mono-service, the service control manager) it runs as the service.
        /// </summary>
        static int Main(string[] args)
        {
            using (SelsavioService service = new SelsavioService())
            {
                if (IsStartedByServiceHost())
                {
                    ServiceBase.Run(new ServiceBase[] { service });
                }
                else
                {
                    service.StartProcessing(args);
                    service.ShutdownEvent.WaitOne();
                    service.StopProcessing();
                }
            }
            return 0;
        }

        static bool IsStartedByServiceHost()
        {
            // Mono's service host loads the program into its own process
            if (Path.GetFileName(Environment.GetCommandLineArgs()[0]).StartsWith("mono-service", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // the service control manager starts the program outside any interactive session
            return Type.GetType("Mono.Runtime") == null && !Environment.UserInteractive;
        }

        internal static bool IsInternalRequest(string[] args)
        {
            return args != null && args.Length > 0 && args[0] != null && args[0].StartsWith(m_InternalRequest);
        }

        /// <summary>
        /// null: nothing to do; "": the manual on-demand scan; otherwise a scheduled task id (or the internal request)
        /// </summary>
        internal static string GetTaskId(string[] args)
        {
            if (args == null || args.Length == 0 || String.IsNullOrEmpty(args[0]))
            {
                return null;
            }
            if (IsInternalRequest(args))
            {
                return args[0];
            }
            if (String.Compare(args[0], m_ManualScan, true) == 0)
            {
                return "";
            }
            return args[0].Trim();
        }

        /// <summary>
        /// The management agent is up while the scanner holds its session
        /// </summary>
        internal static bool IsAgentUp()
        {
            AgentFSMAProvider provider = SelsavioService.FSMAProvider;
            bool up = provider != null && provider.FSMASession != null;
            if (!up)
            {
                FSTrace.Trace(FSTrace.SEVR_WARN, "Management agent is not up");
            }
            return up;
        }
    }
}
