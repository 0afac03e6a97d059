// Stands in for the local JalviBex Management Agent that management sessions talk to: it keeps the policies
// in policies.txt under its installation path, serves reads and writes, tells each session which policies
// changed (written by any session or edited in the file), and records alerts and messages in agent.log there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ManagementAgent
{
    /// <summary>One session's connection to the agent.</summary>
    public class Agent
    {
        public const string RegistryKey = @"Software\Data Fellows\JalviBex\Management Agent";
        public const string RegistryValue = "Path";

        private string mPolicyFile;
        private string mLogFile;
        private string mLockFile;
        private Dictionary<string, string> mSeen;

        public Agent(string installationPath)
        {
            Directory.CreateDirectory(installationPath);
            mPolicyFile = Path.Combine(installationPath, "policies.txt");
            mLogFile = Path.Combine(installationPath, "agent.log");
            mLockFile = Path.Combine(installationPath, "policies.lock");
            mSeen = Snapshot();
        }

        public string PolicyPath { get { return mPolicyFile; } }
        public string LogPath { get { return mLogFile; } }

        /// <summary>The policy stored under the oid, or null when there is none.</summary>
        public StoredPolicy ReadPolicy(string oid)
        {
            return PolicyFile.Load(mPolicyFile).LastOrDefault(p => p.Oid == oid);
        }

        /// <summary>Stores the policies of the group together.</summary>
        public void WritePolicies(IEnumerable<StoredPolicy> group, string writer)
        {
            using (Lock())
            {
                List<StoredPolicy> policies = PolicyFile.Load(mPolicyFile);
                foreach (StoredPolicy p in group)
                {
                    int i = policies.FindIndex(o => o.Oid == p.Oid);
                    if (i >= 0)
                        policies[i] = p;
                    else
                        policies.Add(p);
                    Log("WRITE {0} by {1}", p.Oid, writer);
                }
                PolicyFile.Save(mPolicyFile, policies);
            }
        }

        /// <summary>The oids of the policies added, changed or removed since this connection last looked.</summary>
        public List<string> ChangedPolicies()
        {
            Dictionary<string, string> now = Snapshot();
            List<string> changed = now.Where(p => !mSeen.TryGetValue(p.Key, out string old) || old != p.Value).Select(p => p.Key).ToList();
            changed.AddRange(mSeen.Keys.Where(oid => !now.ContainsKey(oid)));
            mSeen = now;
            return changed;
        }

        public void Alert(string senderName, string senderOid, uint severity, ushort eventId, string reportFile, string[] param)
        {
            string[] names = { "info", "warning", "error", "fatal error", "security alert" };
            string name = (severity >= 1 && severity <= names.Length) ? names[severity - 1] : "severity " + severity;
            using (Lock())
                Log("ALERT {0} event {1} from \"{2}\" ({3}){4}: {5}", name, eventId, senderName, senderOid,
                    reportFile == null ? "" : " report " + reportFile,
                    string.Join(" | ", param ?? new string[0]));
        }

        public void Message(string sender, string recipient, uint id, bool posted, byte[] data)
        {
            using (Lock())
                Log("{0} message 0x{1:X8} from {2} to {3}: {4}", posted ? "POSTED" : "SENT", id, sender, recipient, Text(data));
        }

        private Dictionary<string, string> Snapshot()
        {
            Dictionary<string, string> snapshot = new Dictionary<string, string>();
            foreach (StoredPolicy p in PolicyFile.Load(mPolicyFile))
                snapshot[p.Oid] = PolicyFile.Format(p);
            return snapshot;
        }

        private void Log(string format, params object[] args)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + string.Format(format, args) + Environment.NewLine;
            File.AppendAllText(mLogFile, line, new UTF8Encoding(false));
        }

        // the data as text when it is text (UTF-8 or UTF-16), else as hex digits
        private static string Text(byte[] data)
        {
            if (data == null || data.Length == 0)
                return "no data";
            bool utf16 = data.Length % 2 == 0 && Enumerable.Range(0, data.Length / 2).All(i => data[2 * i + 1] == 0);
            string text = (utf16 ? Encoding.Unicode : Encoding.UTF8).GetString(data).TrimEnd('\0');
            if (text.All(c => !char.IsControl(c) || c == '\r' || c == '\n' || c == '\t'))
                return data.Length + " bytes: " + text.Replace("\r", "").Replace("\n", " / ");
            return data.Length + " bytes: " + BitConverter.ToString(data).Replace("-", "");
        }

        // writers of different processes take turns through a lock file
        private IDisposable Lock()
        {
            for (int tries = 0; ; tries++)
            {
                try
                {
                    return new FileStream(mLockFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
                }
                catch (IOException) when (tries < 1000)
                {
                    Thread.Sleep(10);
                }
            }
        }
    }
}
