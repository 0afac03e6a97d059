/*
 * Collects per-task counters for mailboxes and public folders, and appends one tab-separated line
 * per processed attachment to a report log in the installation directory. Worker threads update
 * SubStat counters through Interlocked additions, while a per-instance lock serialises the file
 * appends. Instances come from CreateInstance, and disposing one clears its ODSReport.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using JalviBex.AntiVirus.Utils;

namespace selsavio.ews
{
    /// <summary>
    /// Counters of one scanning area (mailboxes or public folders).
    /// The item counters are written by the worker threads: setting one adds the value to it.
    /// </summary>
    internal class SubStat
    {
        private long mScanned;
        private long mInfected;
        private long mGrayware;
        private long mStripped;
        private long mSuspicious;
        private string mLastInfection;

        /// <summary>
        /// Unlike the item counters, these are plain fields with no atomic update.
        /// </summary>
        public long EntriesToScan;
        public long EntriesScanned;
        public string CurrentEntry = "";

        /// <summary>
        /// The setter adds rather than assigns: Scanned = 3 done twice leaves 6. Interlocked.Read
        /// keeps the 64-bit read atomic on 32-bit runtimes.
        /// </summary>
        public long Scanned { get { return Interlocked.Read(ref mScanned); } set { Interlocked.Add(ref mScanned, value); } }
        public long Infected { get { return Interlocked.Read(ref mInfected); } set { Interlocked.Add(ref mInfected, value); } }
        public long Grayware { get { return Interlocked.Read(ref mGrayware); } set { Interlocked.Add(ref mGrayware, value); } }
        public long Stripped { get { return Interlocked.Read(ref mStripped); } set { Interlocked.Add(ref mStripped, value); } }
        public long Suspicious { get { return Interlocked.Read(ref mSuspicious); } set { Interlocked.Add(ref mSuspicious, value); } }

        public void SetLastInfection(string infection)
        {
            mLastInfection = infection;
        }
    }

    /// <summary>
    /// Statistics and report of one scanning task
    /// </summary>
    internal class Statistics : IDisposable
    {
        private string mTaskId;
        private string mTaskName;
        private object mReportFileLock = new object();

        public SubStat MB = new SubStat();
        public SubStat PF = new SubStat();
        public ODSReport Report = new ODSReport();

        private Statistics(AgentFSMAProvider provider, string taskId, string taskName)
        {
            mTaskId = taskId;
            mTaskName = taskName;
        }

        public static Statistics CreateInstance(AgentFSMAProvider provider, string taskId, string taskName)
        {
            return new Statistics(provider, taskId, taskName);
        }

        /// <summary>
        /// Appends a line about a processed attachment to the scanner's report file (synetra_rpt.log)
        /// </summary>
        public void AddToReportFile(string folderPath, string subject, string attachmentName, string action, string reason, long quarantineId)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // The task label falls back from the name to the id to 'Manual scan', so an empty name
            // and an empty id give 'Manual scan'.
            sb.Append('\t').Append(!string.IsNullOrEmpty(mTaskName) ? mTaskName : (!string.IsNullOrEmpty(mTaskId) ? mTaskId : "Manual scan"));
            sb.Append('\t').Append(folderPath);
            sb.Append('\t').Append(subject);
            sb.Append('\t').Append(attachmentName);
            sb.Append('\t').Append(action);
            sb.Append('\t').Append(reason);
            // An id of 0 or less is written as the localized 'None'.
            sb.Append('\t').Append(quarantineId > 0 ? quarantineId.ToString() : Localization.szNone);

            try
            {
                // The lock serialises appends from this instance's worker threads so their lines
                // don't interleave.
                lock (mReportFileLock)
                {
                    // UTF8Encoding(false) writes no byte-order mark, even when the file is
                    // created.
                    File.AppendAllText(AgentSupport.GetCurrentDirectory() + "synetra_rpt.log", sb.ToString() + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch (Exception ex)
            {
                // A failed write is traced and swallowed, so the caller sees no exception.
                FSTrace.Trace(FSTrace.SEVR_ERR, "AddToReportFile() Failed : {0}", ex.Message);
            }
        }

        /// <summary>
        /// Explicit implementation: it is reachable only through IDisposable, such as a using
        /// block.
        /// </summary>
        void IDisposable.Dispose()
        {
            Report.ClearReport();
        }
    }
}
