// Stand-in for the content-scanner server that the scanning engine client (JalviBex.Scip.Client) talks to:
// listens on a loopback address/port, serves each client connection (HELLO, SCAN, CLIENTS, QUIT; see FScipMessage)
// and scans what it is sent with ContentScanner.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using JalviBex.Scip.Client;

namespace ScannerServer
{
    public sealed class ContentScannerServer : IDisposable
    {
        private readonly TcpListener m_listener;
        private readonly TextWriter m_log;
        private Thread m_acceptThread;
        private readonly List<TcpClient> m_sessions = new List<TcpClient>();
        private int m_clients = 0;
        private volatile bool m_running = false;

        // port 0 takes a free port: read it from Port after Start().
        public ContentScannerServer(string address, int port, TextWriter log = null)
        {
            m_listener = new TcpListener(IPAddress.Parse(address), port);
            m_log = log;
        }

        public int Port
        {
            get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            m_listener.Start();
            m_running = true;
            m_acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "ScannerServer.Accept" };
            m_acceptThread.Start();
        }

        public void Stop()
        {
            if (!m_running)
                return;
            m_running = false;
            m_listener.Stop();
            m_acceptThread.Join();
            lock (m_sessions)
            {
                foreach (TcpClient session in m_sessions)
                    session.Close();
                m_sessions.Clear();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void AcceptLoop()
        {
            while (m_running)
            {
                TcpClient client;
                try
                {
                    client = m_listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    break;
                }
                lock (m_sessions)
                    m_sessions.Add(client);
                new Thread(Serve) { IsBackground = true, Name = "ScannerServer.Session" }.Start(client);
            }
        }

        private void Serve(object state)
        {
            TcpClient client = (TcpClient)state;
            bool registered = false;
            string peer = client.Client.RemoteEndPoint.ToString();
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    FScipMessage request;
                    while (m_running && (request = FScipMessage.Read(stream)) != null)
                    {
                        string command = request.StartLine.Split(' ')[0];
                        FScipMessage reply = new FScipMessage("SCIP/1.0 200 OK");
                        if (command == "QUIT")
                            break;
                        else if (command == "HELLO")
                        {
                            if (!registered)
                                Interlocked.Increment(ref m_clients);
                            registered = true;
                            reply["Server"] = "ScannerServer";
                            reply["Database-Version"] = ContentScanner.DatabaseVersion;
                            Log("{0} HELLO client-type {1}", peer, request["Client-Type"]);
                        }
                        else if (command == "CLIENTS")
                            reply["Clients"] = m_clients.ToString();
                        else if (command == "SCAN")
                            reply = Scan(peer, request);
                        else
                            reply = new FScipMessage("SCIP/1.0 400 unknown command");
                        reply.Write(stream);
                    }
                }
            }
            catch (Exception e)
            {
                Log("{0} session ended: {1}", peer, e.Message);
            }
            finally
            {
                lock (m_sessions)
                    m_sessions.Remove(client);
                if (registered)
                    Interlocked.Decrement(ref m_clients);
            }
        }

        private FScipMessage Scan(string peer, FScipMessage request)
        {
            FScipMessage reply = new FScipMessage("SCIP/1.0 200 OK");
            try
            {
                ContentScanner scanner = new ContentScanner(request["Options"], (FScipScanType)int.Parse(request["Scan-Type"] ?? "0"));
                ContentScanner.Verdict verdict = scanner.Scan(request["Name"] ?? "", request.Content);
                reply["Result"] = ((int)verdict.Result).ToString();
                reply["Info"] = verdict.Info;
                if (verdict.NewContent != null)
                {
                    reply["Modified"] = "1";
                    reply.Content = verdict.NewContent;
                }
                Log("{0} SCAN '{1}' {2} bytes [{3}] -> {4} '{5}'", peer, request["Name"], request.Content.Length, request["Options"], verdict.Result, verdict.Info);
            }
            catch (FormatException e)
            {
                reply = new FScipMessage("SCIP/1.0 400 " + e.Message.Replace('\r', ' ').Replace('\n', ' '));
            }
            catch (InvalidDataException e)
            {
                reply = new FScipMessage("SCIP/1.0 422 " + e.Message.Replace('\r', ' ').Replace('\n', ' '));
            }
            catch (Exception e)
            {
                reply = new FScipMessage("SCIP/1.0 500 " + e.Message.Replace('\r', ' ').Replace('\n', ' '));
            }
            if (!reply.StartLine.StartsWith("SCIP/1.0 200"))
                Log("{0} SCAN '{1}' failed: {2}", peer, request["Name"], reply.StartLine);
            return reply;
        }

        private void Log(string format, params object[] args)
        {
            if (m_log == null)
                return;
            lock (m_log)
            {
                m_log.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + string.Format(format, args).Replace("\n", "\\n"));
                m_log.Flush();
            }
        }
    }
}
