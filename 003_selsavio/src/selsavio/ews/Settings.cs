/*
 * Loads the scanning configuration for one job from the policy session of an AgentFSMAProvider,
 * and writes a task's report file back to that session. GetSettings chooses between two sources.
 * With no task id, every setting is read from its own OID, built by getOid and by the inner
 * structs' getOid under one common prefix. With a task id, the task's row is found in a
 * scheduled-tasks table and the same settings are read from fixed columns. Both paths resolve
 * named match lists and replacement texts through shared lookup tables, and parse mailbox and
 * public folder scopes into lists of small item structs. Failed single-value reads propagate to
 * GetSettings, which logs them and returns null, while the table readers skip rows they cannot
 * read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JalviBex.AntiVirus.ScannerService.COMInterop;
using JalviBex.Management;
using JalviBex.AntiVirus.Utils;

namespace selsavio.ews
{
    /// <summary>
    /// Holds one loaded configuration. In this code, instances are created by the two loaders that
    /// GetSettings reaches, and each loader assigns every section.
    /// </summary>
    internal class Settings
    {
        /// <summary>
        /// Common prefix for every policy OID read here. getOid appends a dotted ending to it, and
        /// each inner settings struct extends it with its own section prefix.
        /// </summary>
        private const string AgentOidBase = "1.3.6.1.4.1.2213.20.";

        /// <summary>
        /// An empty string on the on-demand path. On the scheduled path it is the caller's taskId
        /// exactly as passed, not the casing stored in the table.
        /// </summary>
        public string TaskID;
        public string TaskName;
        /// <summary>
        /// True unless the policy integer read in GetSettings equals 2. A failed read also leaves
        /// it true.
        /// </summary>
        public bool IsStandaloneMode;

        /// <summary>
        /// Read from policy on the on-demand path and set to false for scheduled tasks.
        /// </summary>
        public bool InitialScanning;
        public bool IncrementalScan;
        /// <summary>
        /// Set to 5 by both loaders and never read from policy.
        /// </summary>
        public int ConcurrentTransactionsCount;
        public bool UseFileTypeRecognition;
        /// <summary>
        /// Top-level nesting limit, loaded from a different source than
        /// ArchiveProcessing.MaxNestedLevel: its own OID on the on-demand path, and column 41
        /// rather than column 30 in a task row.
        /// </summary>
        public int MaxNestedLevel;

        /// <summary>
        /// The sections are structs stored in fields, so the loaders assign their members in place
        /// through s.Section.Member. Copying a section into a local and changing that copy would
        /// leave this object unchanged.
        /// </summary>
        public AttachFilteringSettings AttachFiltering;
        public VirusScanningSettings VirusScanning;
        public ArchiveProcessingSettings ArchiveProcessing;
        public GraywareScanningSettings Grayware;

        public MBSettings MB;
        public PFSettings PF;

        /// <summary>
        /// Returns null when provider or its session is null, or when loading throws. A null or
        /// empty taskId selects the on-demand OIDs; otherwise the enabled scheduled-task row
        /// matching taskId is used. If no such row exists, s is null, the IsStandaloneMode
        /// assignments throw, and the outer handler logs the failure and returns null.
        /// </summary>
        public static Settings GetSettings(AgentFSMAProvider provider, string taskId)
        {
            if (provider == null || provider.FSMASession == null)
                return null;

            Settings Result;

            Settings s;

            try
            {
                if (string.IsNullOrEmpty(taskId) == true)
                {
                    // ODSCAN task or manual scan

                    get_ods_settings(provider, out s);
                }
                else
                {
                    // scheduled task

                    get_scheduled_task_settings(provider, taskId, out s);
                }

                try
                {
                    // Standalone unless the integer at this OID is exactly 2. For example, 2 gives
                    // false, while 0 or 1 give true. get_int rethrows on failure, and the catch
                    // below turns that into true.
                    s.IsStandaloneMode = !(get_int(provider, "1.3.6.1.4.1.2213.11.1.14.1") == 2);
                }
                catch (Exception)
                {
                    s.IsStandaloneMode = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception from either loader arrives here, including failures reading single
                // values or match-list names, so this method never returns a partly filled object.
                FSTrace.Trace(FSTrace.SEVR_ERR, "Settings.GetSettings() Failed : {0}, {1}", ex.Message, ex.StackTrace);
                s = null;
            }

            Result = s;

            return Result;
        }

        /// <summary>
        /// Stores reportFile against taskId in the scans-report table. It updates the row whose
        /// column 0 equals taskId ignoring case, or appends a new row, and then writes the whole
        /// table back. It does nothing when provider or its session is null or taskId is empty.
        /// Column 1 of the row is left unchanged.
        /// </summary>
        public static void SetTaskReport(AgentFSMAProvider provider, string taskId, string reportFile)
        {
            if (provider == null || provider.FSMASession == null)
                return;

            if (string.IsNullOrEmpty(taskId))
                return;

            // ReadPolicy sits outside any try block, so a failure to read the table propagates to
            // the caller.
            using (IPolicy scansReport = provider.FSMASession.ReadPolicy(Settings.getOid("4.30")))
            {
                int rows = scansReport.Dimensions.rows;
                int row = -1;

                // The first matching row wins. Rows whose cells cannot be read are skipped by the
                // empty catch.
                for (int i = 0; i < rows; i++)
                {
                    try
                    {
                        string id = scansReport[i, 0].AsString;
                        if (string.IsNullOrEmpty(id) == true)
                            continue;

                        if (string.Compare(id, taskId, true) != 0)
                            continue;

                        row = i;
                        break;
                    }
                    catch (Exception)
                    {
                    }
                }

                if (row < 0)
                {
                    // create a new row

                    try
                    {
                        scansReport.InsertRow();
                        // The appended row is taken to be at the old row count. For example, with
                        // 3 rows before InsertRow, the new row is index 3.
                        row = rows;
                    }
                    catch (Exception ex1)
                    {
                        FSTrace.Trace(FSTrace.SEVR_ERR, "SetTaskReport::InsertRow() Failed : {0}\r\n{1}", ex1.Message, ex1.StackTrace);
                        return;
                    }
                }

                try
                {
                    scansReport[row, 0].Value = taskId;
                    // A null or empty report file is stored as an empty string.
                    scansReport[row, 2].Value = (string.IsNullOrEmpty(reportFile) == true) ? "" : reportFile;

                    // Nothing is saved until WritePolicy runs. A failure here is only logged, so
                    // the caller is not told.
                    provider.FSMASession.WritePolicy(scansReport);
                }
                catch (Exception ex1)
                {
                    FSTrace.Trace(FSTrace.SEVR_ERR, "SetTaskReport Failed : {0}\r\n{1}", ex1.Message, ex1.StackTrace);
                }
            }
        }

        /// <summary>
        /// Traces each loaded value on its own line, only when tracing is enabled. Any exception,
        /// such as one from a null item list on an object no loader filled, is caught and logged,
        /// which ends the dump early.
        /// </summary>
        public void dump()
        {
            if (FSTrace.bTraceEnabled == false)
                return;

            try
            {
                FSTrace.Trace(FSTrace.SEVR_INFO, "Stand-Alone mode {0}", this.IsStandaloneMode);
                FSTrace.Trace(FSTrace.SEVR_INFO, "TaskID {0}", this.TaskID);
                FSTrace.Trace(FSTrace.SEVR_INFO, "TaskName {0}", this.TaskName);
                FSTrace.Trace(FSTrace.SEVR_INFO, "InitialScanning {0}", this.InitialScanning);
                FSTrace.Trace(FSTrace.SEVR_INFO, "IncrementalScan {0}", this.IncrementalScan);
                FSTrace.Trace(FSTrace.SEVR_INFO, "UseFileTypeRecognition {0}", this.UseFileTypeRecognition);
                FSTrace.Trace(FSTrace.SEVR_INFO, "MaxNestedLevel {0}", this.MaxNestedLevel);

                FSTrace.Trace(FSTrace.SEVR_INFO, "MB.Mode {0}", this.MB.Mode);
                FSTrace.Trace(FSTrace.SEVR_INFO, "MB.Included {0}", this.MB.GetIncludedItems());
                FSTrace.Trace(FSTrace.SEVR_INFO, "MB.Excluded {0}", this.MB.GetExcludedItems());

                FSTrace.Trace(FSTrace.SEVR_INFO, "PF.Mode {0}", this.PF.Mode);
                FSTrace.Trace(FSTrace.SEVR_INFO, "PF.Included {0}", this.PF.GetIncludedItems());
                FSTrace.Trace(FSTrace.SEVR_INFO, "PF.Excluded {0}", this.PF.GetExcludedItems());

                FSTrace.Trace(FSTrace.SEVR_INFO, "AttachFiltering.Enabled {0}", this.AttachFiltering.Enabled);
                // A MatchList field is null when the named list is missing or disabled, so each
                // one is printed as "null" instead of being dereferenced.
                FSTrace.Trace(FSTrace.SEVR_INFO, "AttachFiltering.AttachmentsToStrip {0}", (this.AttachFiltering.AttachmentsToStrip != null) ? this.AttachFiltering.AttachmentsToStrip.ToString() : "null");
                FSTrace.Trace(FSTrace.SEVR_INFO, "AttachFiltering.Exclusions {0}", (this.AttachFiltering.Exclusions != null) ? this.AttachFiltering.Exclusions.ToString() : "null");
                FSTrace.Trace(FSTrace.SEVR_INFO, "AttachFiltering.Quarantine {0}", this.AttachFiltering.Quarantine);
                FSTrace.Trace(FSTrace.SEVR_INFO, "AttachFiltering.QuarantineExclusions {0}", (this.AttachFiltering.QuarantineExclusions != null) ? this.AttachFiltering.QuarantineExclusions.ToString() : "null");
                // Replacement is a struct, so Name and Text can be read without a null check on
                // the section, and get_replacement_by_name assigns both.
                FSTrace.Trace(FSTrace.SEVR_INFO, "AttachFiltering.Replacement {0}, {1}", this.AttachFiltering.Replacement.Name, this.AttachFiltering.Replacement.Text);

                FSTrace.Trace(FSTrace.SEVR_INFO, "VirusScanning.Enabled {0}", this.VirusScanning.Enabled);
                FSTrace.Trace(FSTrace.SEVR_INFO, "VirusScanning.HeuristicScanning {0}", this.VirusScanning.HeuristicScanning);
                FSTrace.Trace(FSTrace.SEVR_INFO, "VirusScanning.AttemptToDisinfect {0}", this.VirusScanning.AttemptToDisinfect);
                FSTrace.Trace(FSTrace.SEVR_INFO, "VirusScanning.AttachmentsToScan {0}", (this.VirusScanning.AttachmentsToScan != null) ? this.VirusScanning.AttachmentsToScan.ToString() : "null");
                FSTrace.Trace(FSTrace.SEVR_INFO, "VirusScanning.Exclusions {0}", (this.VirusScanning.Exclusions != null) ? this.VirusScanning.Exclusions.ToString() : "null");
                FSTrace.Trace(FSTrace.SEVR_INFO, "VirusScanning.Quarantine {0}", this.VirusScanning.Quarantine);
                FSTrace.Trace(FSTrace.SEVR_INFO, "VirusScanning.QuarantineExclusions {0}", (this.VirusScanning.QuarantineExclusions != null) ? this.VirusScanning.QuarantineExclusions.ToString() : "null");
                FSTrace.Trace(FSTrace.SEVR_INFO, "VirusScanning.Replacement {0}, {1}", this.VirusScanning.Replacement.Name, this.VirusScanning.Replacement.Text);

                FSTrace.Trace(FSTrace.SEVR_INFO, "ArchiveProcessing.Enabled {0}", this.ArchiveProcessing.Enabled);
                FSTrace.Trace(FSTrace.SEVR_INFO, "ArchiveProcessing.AttachmentsToScan {0}", (this.ArchiveProcessing.AttachmentsToScan != null) ? this.ArchiveProcessing.AttachmentsToScan.ToString() : "null");
                FSTrace.Trace(FSTrace.SEVR_INFO, "ArchiveProcessing.Exclusions {0}", (this.ArchiveProcessing.Exclusions != null) ? this.ArchiveProcessing.Exclusions.ToString() : "null");
                FSTrace.Trace(FSTrace.SEVR_INFO, "ArchiveProcessing.MaxNestedLevel {0}", this.ArchiveProcessing.MaxNestedLevel);
                FSTrace.Trace(FSTrace.SEVR_INFO, "ArchiveProcessing.ActionOnExceededNestLevels {0}", this.ArchiveProcessing.ActionOnExceededNestLevels);
                FSTrace.Trace(FSTrace.SEVR_INFO, "ArchiveProcessing.ActionOnPwdProtectedArchives {0}", this.ArchiveProcessing.ActionOnPwdProtectedArchives);
                FSTrace.Trace(FSTrace.SEVR_INFO, "ArchiveProcessing.ActionOnPwdProtectedArchives {0}", this.ArchiveProcessing.ActionOnPwdProtectedArchives);
                FSTrace.Trace(FSTrace.SEVR_INFO, "ArchiveProcessing.QuarantineDropped {0}", this.ArchiveProcessing.QuarantineDropped);
                FSTrace.Trace(FSTrace.SEVR_INFO, "ArchiveProcessing.DetectDisallowedFiles {0}", this.ArchiveProcessing.DetectDisallowedFiles);
                FSTrace.Trace(FSTrace.SEVR_INFO, "ArchiveProcessing.DisallowedFiles {0}", (this.ArchiveProcessing.DisallowedFiles != null) ? this.ArchiveProcessing.DisallowedFiles.ToString() : "null");
                FSTrace.Trace(FSTrace.SEVR_INFO, "ArchiveProcessing.ActionOnArchivesWithDisallowedFiles {0}", this.ArchiveProcessing.ActionOnArchivesWithDisallowedFiles);

                FSTrace.Trace(FSTrace.SEVR_INFO, "Grayware.Enabled {0}", this.Grayware.Enabled);
                FSTrace.Trace(FSTrace.SEVR_INFO, "Grayware.Action {0}", this.Grayware.Action);
                FSTrace.Trace(FSTrace.SEVR_INFO, "Grayware.GraywareExclusions {0}", (this.Grayware.GraywareExclusions != null) ? this.Grayware.GraywareExclusions.ToString() : "null");
                FSTrace.Trace(FSTrace.SEVR_INFO, "Grayware.Quarantine {0}", this.Grayware.Quarantine);
                FSTrace.Trace(FSTrace.SEVR_INFO, "Grayware.QuarantineExclusions {0}", (this.Grayware.QuarantineExclusions != null) ? this.Grayware.QuarantineExclusions.ToString() : "null");
                FSTrace.Trace(FSTrace.SEVR_INFO, "VirusScanning.Replacement {0}, {1}", this.Grayware.Replacement.Name, this.Grayware.Replacement.Text);
            }
            catch (Exception ex1)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "Settings.Dump() Failed : {0}", ex1.Message);
            }
        }

        #region internals

        /// <summary>
        /// Appends ending directly to the common prefix. For example, "4.30" yields
        /// "1.3.6.1.4.1.2213.20.4.30". The prefix already ends with a dot, so endings are passed
        /// without a leading one.
        /// </summary>
        static public string getOid(string ending)
        {
            StringBuilder sb = new StringBuilder(256);
            sb.Append(AgentOidBase);
            sb.Append(ending);

            return sb.ToString();
        }

        /// <summary>
        /// Assigns every field from its own OID. Single-value reads throw on failure and abort the
        /// whole load, and so does the get_string call used by the match-list and replacement
        /// lookups. The mailbox and public folder tables instead fall back to whatever rows could
        /// be read, or to an empty list.
        /// </summary>
        private static void get_ods_settings(AgentFSMAProvider provider, out Settings s)
        {
            s = new Settings();
            s.TaskID = "";
            s.TaskName = "";
            s.InitialScanning = Settings.get_bool(provider, Settings.getOid("4.10.1"));
            s.IncrementalScan = Settings.get_bool(provider, Settings.getOid("1.300.30.1.100"));
            s.UseFileTypeRecognition = Settings.get_bool(provider, Settings.getOid("1.300.30.90.10"));
            s.MaxNestedLevel = Settings.get_int(provider, Settings.getOid("1.300.30.100.20"));
            // Fixed at 5, the same value the scheduled path uses.
            s.ConcurrentTransactionsCount = 5;

            s.MB = new MBSettings();
            // Mailbox Mode, Included and Excluded use endings 10, 20 and 30. The public folder
            // fields below use 40, 50 and 60 under the same section prefix string.
            s.MB.Mode = Settings.get_int(provider, MBSettings.getOid("10"));
            s.MB.Included = Settings.get_mailboxes_from_table(provider, MBSettings.getOid("20"));
            s.MB.Excluded = Settings.get_mailboxes_from_table(provider, MBSettings.getOid("30"));

            s.PF = new PFSettings();
            s.PF.Mode = Settings.get_int(provider, PFSettings.getOid("40"));
            s.PF.Included = Settings.get_pubfolders_from_table(provider, PFSettings.getOid("50"));
            s.PF.Excluded = Settings.get_pubfolders_from_table(provider, PFSettings.getOid("60"));
            // The admin address comes from one OID on both paths, even for scheduled tasks.
            s.PF.admin_email_address = Settings.getPubFoldersAdmin(provider);

            s.AttachFiltering = new AttachFilteringSettings();
            s.AttachFiltering.Enabled = Settings.get_bool(provider, AttachFilteringSettings.getOid("10"));
            // Each of these OIDs holds the name of a list, which is then looked up in the shared
            // word-list table. A missing or disabled list gives null.
            s.AttachFiltering.AttachmentsToStrip = Settings.get_matchlist_by_oid(provider, AttachFilteringSettings.getOid("20"));
            s.AttachFiltering.Exclusions = Settings.get_matchlist_by_oid(provider, AttachFilteringSettings.getOid("30"));
            s.AttachFiltering.Quarantine = Settings.get_bool(provider, AttachFilteringSettings.getOid("60"));
            s.AttachFiltering.QuarantineExclusions = Settings.get_matchlist_by_oid(provider, AttachFilteringSettings.getOid("70"));
            // The replacement OID also holds a name. An unknown or disabled name falls back to the
            // default replacement row.
            s.AttachFiltering.Replacement = Settings.get_replacement_by_oid(provider, AttachFilteringSettings.getOid("140"));

            s.VirusScanning = new VirusScanningSettings();
            s.VirusScanning.Enabled = Settings.get_bool(provider, VirusScanningSettings.getOid("10"));
            s.VirusScanning.HeuristicScanning = Settings.get_bool(provider, VirusScanningSettings.getOid("40"));
            s.VirusScanning.AttachmentsToScan = Settings.get_matchlist_by_oid(provider, VirusScanningSettings.getOid("20"));
            s.VirusScanning.Exclusions = Settings.get_matchlist_by_oid(provider, VirusScanningSettings.getOid("30"));
            s.VirusScanning.AttemptToDisinfect = Settings.get_bool(provider, VirusScanningSettings.getOid("100"));
            s.VirusScanning.Quarantine = Settings.get_bool(provider, VirusScanningSettings.getOid("120"));
            s.VirusScanning.QuarantineExclusions = Settings.get_matchlist_by_oid(provider, VirusScanningSettings.getOid("130"));
            s.VirusScanning.Replacement = Settings.get_replacement_by_oid(provider, VirusScanningSettings.getOid("140"));

            s.ArchiveProcessing = new ArchiveProcessingSettings();
            s.ArchiveProcessing.Enabled = Settings.get_bool(provider, ArchiveProcessingSettings.getOid("10"));
            s.ArchiveProcessing.AttachmentsToScan = Settings.get_matchlist_by_oid(provider, ArchiveProcessingSettings.getOid("20"));
            s.ArchiveProcessing.Exclusions = Settings.get_matchlist_by_oid(provider, ArchiveProcessingSettings.getOid("30"));
            s.ArchiveProcessing.MaxNestedLevel = Settings.get_int(provider, ArchiveProcessingSettings.getOid("40"));
            s.ArchiveProcessing.ActionOnExceededNestLevels = Settings.get_int(provider, ArchiveProcessingSettings.getOid("50"));
            s.ArchiveProcessing.ActionOnPwdProtectedArchives = Settings.get_int(provider, ArchiveProcessingSettings.getOid("60"));
            s.ArchiveProcessing.QuarantineDropped = Settings.get_bool(provider, ArchiveProcessingSettings.getOid("150"));
            s.ArchiveProcessing.DetectDisallowedFiles = Settings.get_bool(provider, ArchiveProcessingSettings.getOid("100"));
            s.ArchiveProcessing.DisallowedFiles = Settings.get_matchlist_by_oid(provider, ArchiveProcessingSettings.getOid("110"));
            s.ArchiveProcessing.ActionOnArchivesWithDisallowedFiles = Settings.get_int(provider, ArchiveProcessingSettings.getOid("130"));

            s.Grayware = new GraywareScanningSettings();
            s.Grayware.Enabled = Settings.get_bool(provider, GraywareScanningSettings.getOid("10"));
            s.Grayware.Action = Settings.get_int(provider, GraywareScanningSettings.getOid("100"));
            s.Grayware.GraywareExclusions = Settings.get_matchlist_by_oid(provider, GraywareScanningSettings.getOid("110"));
            s.Grayware.Quarantine = Settings.get_bool(provider, GraywareScanningSettings.getOid("120"));
            s.Grayware.QuarantineExclusions = Settings.get_matchlist_by_oid(provider, GraywareScanningSettings.getOid("130"));
            s.Grayware.Replacement = Settings.get_replacement_by_oid(provider, GraywareScanningSettings.getOid("200"));
        }

        /// <summary>
        /// Reads the public folder admin address string. get_string rethrows on failure, so a
        /// failure here aborts either loader.
        /// </summary>
        static private string getPubFoldersAdmin(AgentFSMAProvider provider)
        {
            return get_string(provider, getOid("1.300.30.100.50"));
        }

        /// <summary>
        /// Finds the first row whose column 0 equals taskId ignoring case and whose column 1 is
        /// positive, then maps fixed columns of that row onto a new Settings. Rows that match the
        /// id but have column 1 at zero or below are passed over, and the search continues to later
        /// rows. s stays null when no row qualifies.
        /// </summary>
        private static void get_scheduled_task_settings(AgentFSMAProvider provider, string taskId, out Settings s)
        {
            s = null;

            using (IPolicy scheduledTasks = provider.FSMASession.ReadPolicy(Settings.getOid("1.300.40.10")))
            {
                int rows = scheduledTasks.Dimensions.rows;

                string taskName = null;
                int taskRow = -1;

                for (int i = 0; i < rows; i++)
                {
                    try
                    {
                        string id = scheduledTasks[i, 0].AsString;
                        if (string.IsNullOrEmpty(id) == true)
                            continue;

                        if (string.Compare(id, taskId, true) != 0)
                            continue;

                        // A null column 1 throws from .Value, and the empty catch swallows it, so
                        // that row is skipped as well.
                        if (scheduledTasks[i, 1].AsInt32.Value <= 0)
                            continue;

                        taskName = scheduledTasks[i, 2].AsString;
                        taskRow = i;

                        break;
                    }
                    catch (Exception)
                    {
                    }
                }

                // With no usable row, s remains null, which GetSettings turns into a null result.
                if (taskRow < 0)
                    return;

                s = new Settings();
                s.TaskID = taskId;
                s.TaskName = taskName;
                s.InitialScanning = false;
                // Cell reads from here on are unguarded, so a null integer cell throws out to
                // GetSettings. Integer flags count as on only when positive: 1 is on, while 0 or
                // -1 is off.
                s.IncrementalScan = (scheduledTasks[taskRow, 11].AsInt32.Value > 0);
                s.UseFileTypeRecognition = (scheduledTasks[taskRow, 40].AsInt32.Value > 0);
                s.MaxNestedLevel = scheduledTasks[taskRow, 41].AsInt32.Value;
                s.ConcurrentTransactionsCount = 5;

                s.MB = new MBSettings();
                s.MB.Mode = scheduledTasks[taskRow, 5].AsInt32.Value;
                // Mailbox and public folder scopes are newline-separated lists held in single
                // cells. They are parsed by the *_from_list helpers rather than read from separate
                // tables as on the on-demand path.
                s.MB.Included = Settings.get_mailboxes_from_list(scheduledTasks[taskRow, 6].AsString, '\n');
                s.MB.Excluded = Settings.get_mailboxes_from_list(scheduledTasks[taskRow, 7].AsString, '\n');

                s.PF = new PFSettings();
                s.PF.Mode = scheduledTasks[taskRow, 8].AsInt32.Value;
                s.PF.Included = Settings.get_pubfolders_from_list(scheduledTasks[taskRow, 9].AsString, '\n');
                s.PF.Excluded = Settings.get_pubfolders_from_list(scheduledTasks[taskRow, 10].AsString, '\n');
                // The same OID read as the on-demand path, not a task column.
                s.PF.admin_email_address = getPubFoldersAdmin(provider);

                s.AttachFiltering = new AttachFilteringSettings();
                s.AttachFiltering.Enabled = (scheduledTasks[taskRow, 12].AsInt32.Value > 0);
                // Match lists and replacements are stored by name in the row and resolved directly
                // against the shared tables. The on-demand path first reads those names from OIDs.
                s.AttachFiltering.AttachmentsToStrip = Settings.get_matchlist_by_name(provider, scheduledTasks[taskRow, 13].AsString); ;
                s.AttachFiltering.Exclusions = Settings.get_matchlist_by_name(provider, scheduledTasks[taskRow, 14].AsString);
                s.AttachFiltering.Quarantine = (scheduledTasks[taskRow, 15].AsInt32.Value > 0);
                s.AttachFiltering.QuarantineExclusions = Settings.get_matchlist_by_name(provider, scheduledTasks[taskRow, 16].AsString); ;
                s.AttachFiltering.Replacement = Settings.get_replacement_by_name(provider, scheduledTasks[taskRow, 17].AsString);

                s.VirusScanning = new VirusScanningSettings();
                s.VirusScanning.Enabled = (scheduledTasks[taskRow, 18].AsInt32.Value > 0);
                s.VirusScanning.HeuristicScanning = (scheduledTasks[taskRow, 21].AsInt32.Value > 0);
                s.VirusScanning.AttachmentsToScan = Settings.get_matchlist_by_name(provider, scheduledTasks[taskRow, 19].AsString);
                s.VirusScanning.Exclusions = Settings.get_matchlist_by_name(provider, scheduledTasks[taskRow, 20].AsString);
                s.VirusScanning.AttemptToDisinfect = (scheduledTasks[taskRow, 23].AsInt32.Value > 0);
                s.VirusScanning.Quarantine = (scheduledTasks[taskRow, 24].AsInt32.Value > 0);
                s.VirusScanning.QuarantineExclusions = Settings.get_matchlist_by_name(provider, scheduledTasks[taskRow, 25].AsString);
                s.VirusScanning.Replacement = Settings.get_replacement_by_name(provider, scheduledTasks[taskRow, 26].AsString);

                s.ArchiveProcessing = new ArchiveProcessingSettings();
                s.ArchiveProcessing.Enabled = (scheduledTasks[taskRow, 27].AsInt32.Value > 0);
                s.ArchiveProcessing.AttachmentsToScan = Settings.get_matchlist_by_name(provider, scheduledTasks[taskRow, 28].AsString);
                s.ArchiveProcessing.Exclusions = Settings.get_matchlist_by_name(provider, scheduledTasks[taskRow, 29].AsString);
                s.ArchiveProcessing.MaxNestedLevel = scheduledTasks[taskRow, 30].AsInt32.Value;
                s.ArchiveProcessing.ActionOnExceededNestLevels = scheduledTasks[taskRow, 31].AsInt32.Value;
                s.ArchiveProcessing.ActionOnPwdProtectedArchives = scheduledTasks[taskRow, 32].AsInt32.Value;
                s.ArchiveProcessing.QuarantineDropped = (scheduledTasks[taskRow, 33].AsInt32.Value > 0);
                // Columns 40 to 44 come after the grayware block, so column numbers do not follow
                // the order of the sections.
                s.ArchiveProcessing.DetectDisallowedFiles = (scheduledTasks[taskRow, 42].AsInt32.Value > 0);
                s.ArchiveProcessing.DisallowedFiles = Settings.get_matchlist_by_name(provider, scheduledTasks[taskRow, 43].AsString);
                s.ArchiveProcessing.ActionOnArchivesWithDisallowedFiles = scheduledTasks[taskRow, 44].AsInt32.Value;

                s.Grayware = new GraywareScanningSettings();
                s.Grayware.Enabled = (scheduledTasks[taskRow, 34].AsInt32.Value > 0);
                s.Grayware.Action = scheduledTasks[taskRow, 35].AsInt32.Value;
                s.Grayware.GraywareExclusions = Settings.get_matchlist_by_name(provider, scheduledTasks[taskRow, 36].AsString);
                s.Grayware.Quarantine = (scheduledTasks[taskRow, 37].AsInt32.Value > 0);
                s.Grayware.QuarantineExclusions = Settings.get_matchlist_by_name(provider, scheduledTasks[taskRow, 38].AsString);
                s.Grayware.Replacement = Settings.get_replacement_by_name(provider, scheduledTasks[taskRow, 39].AsString);
            }
        }

        /// <summary>
        /// Reads the policy at OID p as a string. On failure it logs the OID and rethrows, leaving
        /// callers to decide whether the failure is fatal.
        /// </summary>
        static private string get_string(AgentFSMAProvider provider, string p)
        {
            string res;
            try
            {
                using (IPolicy policy = provider.FSMASession.ReadPolicy(p))
                {
                    res = policy.AsString;
                }
            }
            catch (Exception ex)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "Failed to read policy string : {0}", p);
                throw ex;
            }
            return res;
        }

        /// <summary>
        /// Works like get_string but reads an integer. A null value throws from .Value and is
        /// logged and rethrown like a read failure.
        /// </summary>
        static private int get_int(AgentFSMAProvider provider, string p)
        {
            int res;
            try
            {
                using (IPolicy policy = provider.FSMASession.ReadPolicy(p))
                {
                    res = policy.AsInt32.Value;
                }
            }
            catch (Exception ex)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "Failed to read policy integer : {0}", p);
                throw ex;
            }
            return res;
        }

        /// <summary>
        /// Zero maps to false and any other value to true; for example, 2 or -1 give true.
        /// </summary>
        static private bool get_bool(AgentFSMAProvider provider, string p)
        {
            return (get_int(provider, p) == 0) ? false : true;
        }

        /// <summary>
        /// Builds one mailbox item from column 0 of each row, trimmed, skipping null or empty cells
        /// and rows that throw. A failure to open the table is logged and yields an empty list, so
        /// the result is never null. Names keep their case here, unlike in get_mailboxes_from_list.
        /// </summary>
        private static List<MailboxItem> get_mailboxes_from_table(AgentFSMAProvider provider, string p)
        {
            List<MailboxItem> result = new List<MailboxItem>();

            try
            {
                using (IPolicy items = provider.FSMASession.ReadPolicy(p))
                {
                    int rows = items.Dimensions.rows;

                    for (int i = 0; i < rows; i++)
                    {
                        try
                        {
                            string s1 = items[i, 0].AsString;
                            if (string.IsNullOrEmpty(s1) == false)
                            {
                                MailboxItem item = new MailboxItem();
                                item.Name = s1.Trim();

                                result.Add(item);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "Failed to read mailboxes table : {0}, {1}", p, ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Uppercases the whole list, splits it on separator, trims each piece and drops empty
        /// ones. For example, "ab\n cd \n\n" gives AB and CD. Null or empty input gives an empty
        /// list.
        /// </summary>
        private static List<MailboxItem> get_mailboxes_from_list(string list, char separator)
        {
            List <MailboxItem> result = new List<MailboxItem>();

            if (string.IsNullOrEmpty(list) == true)
                return result;

            char[] c1 = { separator };

            string[] names = list.ToUpper().Split(c1);
            foreach (string s1 in names)
            {
                if (string.IsNullOrEmpty(s1) == false)
                {
                    string s2 = s1.Trim();
                    if (string.IsNullOrEmpty(s2) == false)
                    {
                        MailboxItem item = new MailboxItem();
                        item.Name = s2;

                        result.Add(item);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Takes the folder path from column 0, trims it and normalises it with
        /// update_pubfolder_orthography. IncludeSubfolders is true only when column 1 is positive,
        /// and a null column 1 means false. Rows that throw are skipped, and a failure to open the
        /// table is logged and gives an empty list.
        /// </summary>
        private static List<PubfolderItem> get_pubfolders_from_table(AgentFSMAProvider provider, string p)
        {
            List<PubfolderItem> result = new List<PubfolderItem>();

            try
            {
                using (IPolicy items = provider.FSMASession.ReadPolicy(p))
                {
                    int rows = items.Dimensions.rows;

                    for (int i = 0; i < rows; i++)
                    {
                        try
                        {
                            string s1 = items[i, 0].AsString;
                            if (string.IsNullOrEmpty(s1) == false)
                            {
                                PubfolderItem item = new PubfolderItem();
                                item.Name = s1.Trim();
                                item.Name = Settings.update_pubfolder_orthography(item.Name);
                                item.IncludeSubfolders = (items[i, 1].AsInt32.HasValue)  ? (items[i, 1].AsInt32.Value > 0) : false;

                                result.Add(item);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "Failed to read pub.folders table : {0}, {1}", p, ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Parses a separator-delimited list where each entry is a bare path, or a quoted path
        /// followed by an optional comma and integer flag. The text is uppercased first.
        /// IncludeSubfolders defaults to true and becomes false only when a parsed flag is zero or
        /// below.
        /// </summary>
        private static List<PubfolderItem> get_pubfolders_from_list(string list, char separator)
        {
            List<PubfolderItem> result = new List<PubfolderItem>();

            if (string.IsNullOrEmpty(list) == true)
                return result;

            char[] c1 = { separator };

            string[] names = list.ToUpper().Split(c1);
            foreach (string s1 in names)
            {
                if (string.IsNullOrEmpty(s1) == false)
                {
                    string s2 = s1.Trim();
                    if (string.IsNullOrEmpty(s2) == false)
                    {
                        int color_index = 0;
                        bool bSubFolders = true;

                        // Only entries longer than two characters that start with a quote take the
                        // quoted form. Anything else, including a quote with no closing quote, is
                        // used whole as the path.
                        if (s2.Length > 2)
                        {
                            if (s2.StartsWith("\"") == true)
                            {
                                // For example, for "PUB/A", 0 the closing quote is at index 6.
                                // PUB/A becomes the name and ", 0" is the rest; the comma is
                                // stripped, 0 parses, and IncludeSubfolders becomes false. The
                                // path is later normalised to /PUB/A.
                                color_index = s2.IndexOf('"', 1);
                                if (color_index > 0)
                                {
                                    string s3 = s2.Substring(color_index + 1).Trim();
                                    s2 = s2.Substring(1, color_index - 1);

                                    // A quoted empty name, such as "" followed by ",1", drops the
                                    // whole entry.
                                    if (string.IsNullOrEmpty(s2) == true)
                                        continue;

                                    if (s3.StartsWith(",") == true)
                                        s3 = s3.Remove(0, 1).Trim();

                                    color_index = 1;

                                    // If the rest is missing or not a number, TryParse fails and
                                    // the default of true stands.
                                    if (int.TryParse(s3, out color_index) == true)
                                        bSubFolders = (color_index > 0);
                                }
                            }
                        }

                        PubfolderItem item = new PubfolderItem();
                        item.Name = s2;
                        item.Name = Settings.update_pubfolder_orthography(item.Name);
                        item.IncludeSubfolders = bSubFolders;

                        result.Add(item);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Looks up curName in the word-list table by column 1, ignoring case, and builds a
        /// MatchList from the first matching row. Column 2 equal to 0 gives an include list and any
        /// other value an exclude list. Column 3 holds the newline-separated entries. It returns
        /// null for a null name, when no row matches, or when the first match is disabled.
        /// </summary>
        private static MatchList get_matchlist_by_name(AgentFSMAProvider provider, string curName)
        {
            if (curName == null)
                return null;

            MatchList Result = null;

            // Opening the table sits outside the try block, so a failure here propagates to the
            // caller.
            using (IPolicy wordMatching = provider.FSMASession.ReadPolicy(Settings.getOid("1.100.40.10")))
            {
                int rows = wordMatching.Dimensions.rows;

                for (int i = 0; i < rows; i++)
                {
                    try
                    {
                        // check if word lists exists

                        string wlName = wordMatching[i, 1].AsString;
                        // Rows that throw while their cells are read are skipped by the empty
                        // catch below.
                        if (wlName == null)
                            continue;

                        if (string.Compare(wlName, curName, true) != 0)
                            continue;

                        // word lists exists, check if word lists is enabled
                        if (wordMatching[i, 0].AsInt32.HasValue == false)
                            break;

                        // A null or zero enable flag ends the search with null. Later rows with
                        // the same name are not tried.
                        if (wordMatching[i, 0].AsInt32.Value == 0)
                            break;

                        int type = wordMatching[i, 2].AsInt32.Value;
                        string value = wordMatching[i, 3].AsString;  // as string..

                        // Only type 0 is treated as include; every other type value, including
                        // negative ones, is treated as exclude.
                        MatchList.ListType lt = (type == 0) ? MatchList.ListType.Type_80_Include : MatchList.ListType.Type_83_Exclude;

                        Result = new MatchList(wlName, value, '\n', lt);
                        break;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return Result;
        }

        /// <summary>
        /// Reads the list name stored at oid and resolves it by name. get_string throws if the OID
        /// cannot be read, while an unknown or disabled name gives null.
        /// </summary>
        private static MatchList get_matchlist_by_oid(AgentFSMAProvider provider, string oid)
        {
            MatchList Result;

            string Key = get_string(provider, oid);

            Result = get_matchlist_by_name(provider, Key);

            return Result;
        }

        // default replacement file name and text

        private static ReplacementFile get_replacement_by_name(AgentFSMAProvider provider, string curName)
        {
            // Returns a ReplacementFile with Name and Text assigned. It scans the whole
            // replacement table, recording the row named "Default Replacement Text" and any row
            // named curName whose column 0 flag is nonzero. The loop never breaks, so with
            // duplicates the last such row wins. The enabled named row is preferred, then the
            // default row, then a built-in file name. Column 2 gives the file name and column 3
            // the text.
            ReplacementFile Result;

            string default_replacement_name = "Default Replacement Text";
            int default_replacement_row = -1;
            int current_replacement_row = -1;

            Result = new ReplacementFile();

            using (IPolicy replacementSettings = provider.FSMASession.ReadPolicy(Settings.getOid("1.100.40.20")))
            {
                int rows = replacementSettings.Dimensions.rows;

                for (int i = 0; i < rows; i++)
                {
                    try
                    {
                        string repName = replacementSettings[i, 1].AsString;
                        if (repName != null)
                        {
                            if (string.Compare(repName, default_replacement_name, true) == 0)
                            {
                                default_replacement_row = i;
                            }

                            // The default row is still recorded when curName is null, so a null
                            // name resolves to the default.
                            if (curName != null)
                            {
                                if (string.Compare(repName, curName, true) == 0)
                                {
                                    // A named row with a null or zero flag is ignored, and the
                                    // default row takes over.
                                    if (replacementSettings[i, 0].AsInt32.HasValue == true)
                                    {
                                        if (replacementSettings[i, 0].AsInt32.Value != 0)
                                            current_replacement_row = i;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                if (current_replacement_row < 0)
                    current_replacement_row = default_replacement_row;

                // These final cell reads are unguarded, so a failure here propagates to the
                // caller.
                if (current_replacement_row >= 0)
                {
                    Result.Name = replacementSettings[current_replacement_row, 2].AsString;
                    Result.Text = replacementSettings[current_replacement_row, 3].AsString;
                }
                else
                {
                    // Used only when the table has neither an enabled row named curName nor a
                    // default row.
                    Result.Name = "Attachment_Information.txt";
                    Result.Text = "\r\n";
                }
            }

            return Result;
        }

        /// <summary>
        /// Reads the replacement name stored at oid and resolves it through
        /// get_replacement_by_name. A failed read throws, while an unknown name falls back to the
        /// default row.
        /// </summary>
        private static ReplacementFile get_replacement_by_oid(AgentFSMAProvider provider, string oid)
        {
            ReplacementFile Result;

            string Key = get_string(provider, oid);

            Result = get_replacement_by_name(provider, Key);

            return Result;
        }

        /// <summary>
        /// Normalises a folder path to forward slashes, with one leading slash and no trailing
        /// slash. For example, PUB\A\ becomes PUB/A/, then PUB/A, then /PUB/A. Null or empty input,
        /// and any run of slashes alone such as "//", become "/".
        /// </summary>
        private static String update_pubfolder_orthography(string pf)
        {
            string separator = "/";

            // check if pf is null or empty..

            if (string.IsNullOrEmpty(pf))
                return separator;

            // replace '\' characters with '/' characters..

            pf = pf.Replace('\\', separator[0]);

            // remove trailing separators

            while ((pf.Length > 1) && (pf.EndsWith(separator) == true))
                pf = pf.Remove(pf.Length - 1);

            // add first separator

            if (pf.StartsWith(separator) == false)
                pf = pf.Insert(0, separator);

            return pf;
        }

        #endregion internals

        #region inner types

        /// <summary>
        /// Mailbox scope, read as a plain integer Mode plus included and excluded name lists. Its
        /// OID prefix is the same string as PFSettings', so the two are told apart only by their
        /// endings.
        /// </summary>
        internal struct MBSettings
        {
            private const string oidBase = AgentOidBase + "1.300.30.1.";

            public int Mode;
            public List<MailboxItem> Included;

            /// <summary>
            /// Formats the count followed by the comma-joined names. For example, items A and B
            /// give "2 items : A,B", and an empty list gives "0 items : ". A null Included list
            /// throws, which dump catches.
            /// </summary>
            public string GetIncludedItems()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(this.Included.Count);
                sb.Append(" items : ");

                int n = this.Included.Count;
                for (int i = 0; i < n; ++i)
                {
                    if (i > 0)
                        sb.Append(",");
                    sb.Append(this.Included[i].Name);
                }

                return sb.ToString();
            }

            /// <summary>
            /// Uses the same format as GetIncludedItems, applied to Excluded.
            /// </summary>
            public string GetExcludedItems()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(this.Excluded.Count);
                sb.Append(" items : ");

                int n = this.Excluded.Count;
                for (int i = 0; i < n; ++i)
                {
                    if (i > 0)
                        sb.Append(",");
                    sb.Append(this.Excluded[i].Name);
                }

                return sb.ToString();
            }

            public List<MailboxItem> Excluded;

            static public string getOid(string ending)
            {
                StringBuilder sb = new StringBuilder(256);
                sb.Append(oidBase);
                sb.Append(ending);

                return sb.ToString();
            }
        }

        /// <summary>
        /// Public folder scope, with the same shape as MBSettings plus the admin address. Each item
        /// also carries a subfolder flag, which the Get*Items strings do not show.
        /// </summary>
        internal struct PFSettings
        {
            private const string oidBase = AgentOidBase + "1.300.30.1.";

            public int Mode;
            public List<PubfolderItem> Included;

            /// <summary>
            /// Prints only the normalised names; the subfolder flags are left out.
            /// </summary>
            public string GetIncludedItems()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(this.Included.Count);
                sb.Append(" items : ");

                int n = this.Included.Count;
                for (int i = 0; i < n; ++i)
                {
                    if (i > 0)
                        sb.Append(",");
                    sb.Append(this.Included[i].Name);
                }

                return sb.ToString();
            }

            public string GetExcludedItems()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(this.Excluded.Count);
                sb.Append(" items : ");

                int n = this.Excluded.Count;
                for (int i = 0; i < n; ++i)
                {
                    if (i > 0)
                        sb.Append(",");
                    sb.Append(this.Excluded[i].Name);
                }

                return sb.ToString();
            }

            public List<PubfolderItem> Excluded;

            public string admin_email_address;

            static public string getOid(string ending)
            {
                StringBuilder sb = new StringBuilder(256);
                sb.Append(oidBase);
                sb.Append(ending);

                return sb.ToString();
            }
        }

        /// <summary>
        /// Attachment filtering section. Its match-list members are null when the named list is
        /// missing or disabled.
        /// </summary>
        internal struct AttachFilteringSettings
        {
            private const string oidBase = AgentOidBase + "1.300.30.10.";

            public bool Enabled;
            public MatchList AttachmentsToStrip;
            public MatchList Exclusions;
            public bool Quarantine;
            public MatchList QuarantineExclusions;
            public ReplacementFile Replacement;

            static public string getOid(string ending)
            {
                StringBuilder sb = new StringBuilder(256);
                sb.Append(oidBase);
                sb.Append(ending);

                return sb.ToString();
            }
        }

        /// <summary>
        /// Virus scanning section. Like the other sections, it is loaded member by member by both
        /// loaders, using OID endings here and fixed columns on the scheduled path.
        /// </summary>
        internal struct VirusScanningSettings
        {
            private const string oidBase = AgentOidBase + "1.300.30.20.";

            public bool Enabled;
            public bool HeuristicScanning;
            public MatchList AttachmentsToScan;
            public MatchList Exclusions;
            public bool AttemptToDisinfect;
            public bool Quarantine;
            public MatchList QuarantineExclusions;
            public ReplacementFile Replacement;

            static public string getOid(string ending)
            {
                StringBuilder sb = new StringBuilder(256);
                sb.Append(oidBase);
                sb.Append(ending);

                return sb.ToString();
            }
        }

        /// <summary>
        /// Archive handling section. The Action* members hold plain integers copied from policy,
        /// and this code applies no range check.
        /// </summary>
        internal struct ArchiveProcessingSettings
        {
            private const string oidBase = AgentOidBase + "1.300.30.30.";

            public bool Enabled;
            public MatchList AttachmentsToScan;
            public MatchList Exclusions;
            public int MaxNestedLevel;
            public int ActionOnExceededNestLevels;
            public int ActionOnPwdProtectedArchives;
            public bool QuarantineDropped;
            public bool DetectDisallowedFiles;
            public MatchList DisallowedFiles;
            public int ActionOnArchivesWithDisallowedFiles;

            static public string getOid(string ending)
            {
                StringBuilder sb = new StringBuilder(256);
                sb.Append(oidBase);
                sb.Append(ending);

                return sb.ToString();
            }
        }

        /// <summary>
        /// Grayware section, including its own replacement file resolved through the same lookup as
        /// the other sections.
        /// </summary>
        internal struct GraywareScanningSettings
        {
            private const string oidBase = AgentOidBase + "1.300.30.50.";

            public bool Enabled;
            public int Action;
            public MatchList GraywareExclusions;
            public bool Quarantine;
            public MatchList QuarantineExclusions;
            public ReplacementFile Replacement;

            static public string getOid(string ending)
            {
                StringBuilder sb = new StringBuilder(256);
                sb.Append(oidBase);
                sb.Append(ending);

                return sb.ToString();
            }
        }

        /// <summary>
        /// Mailbox name: uppercased when parsed from a task list, and kept in its original case
        /// when read from a table.
        /// </summary>
        internal struct MailboxItem
        {
            public string Name;
        }

        /// <summary>
        /// Public folder entry. Both loaders normalise Name with update_pubfolder_orthography, so
        /// it always starts with "/".
        /// </summary>
        internal struct PubfolderItem
        {
            public string Name;
            public bool IncludeSubfolders;
        }

        /// <summary>
        /// Replacement file name and content, as taken from columns 2 and 3 of the replacement
        /// table or from the built-in fallback.
        /// </summary>
        internal struct ReplacementFile
        {
            public string Name;
            public string Text;
        }

        /// <summary>
        /// Four scope modes numbered 0 to 3, which the two constant classes below mirror as
        /// integers.
        /// </summary>
        internal enum ScanType
        {
            ScanDisabled = 0,
            ScanAll = 1,
            ScanIncluded = 2,
            ScanAllExceptExcluded = 3
        }

        /// <summary>
        /// Gives the ScanType values as int constants, matching the int type of MBSettings.Mode.
        /// </summary>
        internal static class MB_MODES
        {
            public const int MBS_DISABLED = (int)ScanType.ScanDisabled, MBS_ALL = (int)ScanType.ScanAll, MBS_INCLUDED = (int)ScanType.ScanIncluded, MBS_EXCLUDED = (int)ScanType.ScanAllExceptExcluded;
        }

        /// <summary>
        /// The same four ScanType values as int constants under public-folder names, matching the
        /// int type of PFSettings.Mode.
        /// </summary>
        internal static class PubfolderScanningMode
        {
            public const int disabled = (int)ScanType.ScanDisabled, scan_all = (int)ScanType.ScanAll, scan_include = (int)ScanType.ScanIncluded, scan_exclude = (int)ScanType.ScanAllExceptExcluded;
        }

        #endregion inner types
    }
}
