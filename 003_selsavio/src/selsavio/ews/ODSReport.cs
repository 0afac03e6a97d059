/*
 * Collects per-attachment scan findings for one scanning run and turns them, together with run
 * statistics and task settings, into an HTML report file. Callers pass scan results to
 * AddReportItem, which turns each one into a ReportItem and appends it under a lock. CreateReport
 * then chooses the report path from the scan status and writes a metadata header, the statistics,
 * one row per collected item and the option settings. Afterwards it registers the file with the
 * task and, outside standalone mode, hands it to NrbReport for sending. The DumpReportSetting
 * overloads write filter and replacement-template rows into the open table, and HtmlText encodes
 * values placed into markup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection;
using JalviBex.AntiVirus.Utils;
using JalviBex.Management;

namespace selsavio.ews
{
    //Class which saves report items holding report information (virus attahment,
    //virus name, scan action and quarantine information ) for particular message.
    class ODSReport
    {
        /// <summary>
        /// Serializes AddReportItem calls; created once in the constructor and never replaced.
        /// </summary>
        private Object m_lock;
        /// <summary>
        /// Findings in the order they were added; CreateReport writes one table row per entry in
        /// this order. Only ClearReport or the finalizer empties it.
        /// </summary>
        private List<ReportItem> rep_list;

        public ODSReport()
        {
            m_lock = new Object();
            rep_list = new List<ReportItem>();
        }

        //Destructor
        ~ODSReport()
        {
            // Empties the collected items when the object is finalized; ClearReport also tolerates
            // a null list.
            ClearReport();
        }

        //Clear message report information
        public void ClearReport()
        {
            // An empty or null list is left as is; the call does not take m_lock.
            if (rep_list != null && rep_list.Count > 0)
            {
                rep_list.Clear();
            }
        }

        //Add report item
        public void AddReportItem(bool bIsMailboxItem, string itemUrl, ref CScanResultsMap results_map)
        {
            // An empty map adds nothing and skips the lock entirely; the map is passed by ref but
            // only read here.
            if (results_map.Size() > 0)
            {
                // The lock spans the whole loop, so findings from one call stay contiguous in
                // rep_list even when several AddReportItem calls overlap.
                lock (m_lock)
                {
                    foreach (CScanResult result in results_map.Items)
                    {
                        // A failure while building, adding or tracing one result is swallowed so
                        // the remaining results are still processed. If the trace throws after
                        // Add, the item stays in the list.
                        try
                        {
                            // Only the low four bits of the result type are tested. Masked values
                            // 1 and 4 make CreateReport show the threat as a search link, and any
                            // other value as plain text. For example, a type of 0x21 masks to 1
                            // and is linked, while 0x12 masks to 2 and is not.
                            uint mask = ((uint)result.Type) & 15;
                            bool bReportAsInfection = (mask == 1 ||
                                                       mask == 4);

                            // Every finding from one call shares the same mailbox flag and item
                            // URL; the other fields come from the individual result.
                            ReportItem item = new ReportItem(
                                bIsMailboxItem,
                                itemUrl,
                                result.AttachmentName,
                                result.VirusName,
                                result.Action,
                                result.Quarantined,
                                result.AttachmentSize,
                                bReportAsInfection
                            );

                            rep_list.Add(item);

                            FSTrace.Trace(FSTrace.SEVR_INFO, "Added ReportItem\r\n{0}", item.ToString());
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }

        //Dump report settings for different kind of filters
        private void DumpReportSetting(string name, MatchList ml, System.IO.TextWriter tw)
        {
            StringBuilder temp = new StringBuilder();

            // Short-circuit order matters: Filter is only read when the list exists and has a
            // name. A missing list, an empty name or an empty filter list each produce a "None"
            // row.
            if (ml == null || string.IsNullOrEmpty(ml.Name) || ml.Filter.Count == 0)
            {
                temp.AppendFormat("<tr><td>{0}</td><td>None</td></tr>\r\n", name);
            }
            else
            {
                // Joins the filters with single spaces and no trailing space, e.g. ["*.exe",
                // "*.com"] becomes "*.exe *.com".
                string filter = string.Empty;

                for (int i = 0; i < ml.Filter.Count; i++)
                {
                    filter += ml.Filter[i];                                   

                    if (i < ml.Filter.Count - 1)
                        filter += " ";
                }                               

                // The label ({3}) goes in the first cell. Any type other than mtKeywords is shown
                // as "Pattern", and the name and filters are inserted without HtmlText encoding.
                temp.AppendFormat("<tr><td>{3}</td><td>{0} '{1}': {2}</td></tr>\r\n",
                                                  (ml.Type == MatchList.T_TYPE.mtKeywords) ? "Keywords" : "Pattern", ml.Name, filter, name);
            }

            // Writes the row into whatever table CreateReport currently has open.
            tw.WriteLine(temp.ToString());
        }


        //Dump report settings for replacement text templates
        private void DumpReportSetting(Settings.ReplacementFile rf, System.IO.TextWriter tw)
        {
            StringBuilder temp = new StringBuilder();

            // "None" is written when the name is empty or the text equals ""; a null Text with a
            // name set falls to the else branch and shows an empty body.
            if (string.IsNullOrEmpty(rf.Name) || rf.Text == "")
            {
                temp.AppendLine("<tr><td>Replacement Text Template</td><td>None</td></tr>\r\n");
            }
            else
            {
                // The value cell holds a nested two-row table with the template name and its body,
                // shown in a read-only textarea. Both values are inserted unencoded.
                temp.AppendLine("\t\t<tr><td>Replacement Text Template</td><td>");
                temp.AppendLine("\t\t    <table>");
                temp.AppendFormat("           <tr><td>Name</td><td>{0}</td></tr>", rf.Name);
                temp.AppendFormat("           <tr><td>Body</td><td><textarea readonly='readonly' rows='5' cols='20'>{0}</textarea></td></tr>", rf.Text);
                temp.AppendLine("\t\t\t</table>");
                temp.AppendLine("\t\t</td></tr>");
            }

            // Output joins the options table being written by CreateReport.
            tw.WriteLine(temp.ToString());
        }

//return message report information
public bool CreateReport( AgentFSMAProvider fsmaProvider,
                          DateTime start_time,
                          DateTime finish_time,
						  SCAN_STATUS sc_status,
						  Settings settings,
						  Statistics statistics )
		{
			// CreateReport returns true only if the report file was fully written and, outside
			// standalone mode, NrbReport also reported success. In standalone mode a written file
			// is enough.
			bool success = false;
            string reportFile = null;
            
			FSTrace.Trace( FSTrace.SEVR_INFO, "CreateReport()" );
			try
			{
				// "Reports" is appended without a separator, so the final path depends on the
				// returned directory already ending in one.
				string reports_folder = AgentSupport.GetCurrentDirectory();
				// Only the three ssSODS statuses get a per-run file in the Reports subfolder.
				// Every other status, including ssODSAborted, which is not listed, falls through
				// to the fixed file name in the base folder.
				switch( sc_status )   {
				case SCAN_STATUS.ssSODSSuccessful :
				case SCAN_STATUS.ssSODSAborted :
				case SCAN_STATUS.ssSODSFailed : 
					reports_folder += "Reports";
					// Creates the subfolder on first use so the FileStream below can open a file
					// inside it.
					if( !System.IO.Directory.Exists( reports_folder ) ) {
						System.IO.Directory.CreateDirectory( reports_folder );
					}
					reports_folder += Path.DirectorySeparatorChar;

		            string baseName = "VALTAZO_";
                    // TaskName takes precedence over TaskID; when both are empty, the base name is
                    // just the prefix.
                    if (!string.IsNullOrEmpty(settings.TaskName))
                    {
                        baseName += settings.TaskName;
                    }
                    else if (!string.IsNullOrEmpty(settings.TaskID))
                    {
                        baseName += settings.TaskID;
                    }
                    
                    //replace all bad characters
					string bad_chars = "/\\:*?\"<>|";
                    // Replaces each character that Windows does not allow in file names with '_',
                    // so a task name such as "a/b" becomes "a_b".
                    foreach (char bad_char in bad_chars)
                    {
                        baseName = baseName.Replace(bad_char, '_');
                    }

                    // The file name carries the local finish time to the second as yyyyMMddHHmmss.
                    // For example, a task "Nightly" finishing at 09:05:07 local gives
                    // "VALTAZO_Nightly_<date>090507.htm". A later run with the same name and
                    // second is replaced by FileMode.Create.
                    DateTime dtend = finish_time.ToLocalTime();
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("{0}_{1:D4}{2:D2}{3:D2}{4:D2}{5:D2}{6:D2}.htm", baseName,
                        dtend.Year, dtend.Month, dtend.Day, dtend.Hour, dtend.Minute, dtend.Second);
                    
                    reportFile = reports_folder + sb.ToString();
					break;
				case SCAN_STATUS.ssODSSuccessful :
				case SCAN_STATUS.ssODSFailed :
				default :
					// Here reports_folder is still the base directory, so this report lands beside
					// the executable folder content and is rewritten by every such run.
					reportFile = reports_folder + "synetra_rpt.htm";
					break;
				}
				
				// Checking were infections found or not to set message status as Alert or Info
				bool infectionsFound = statistics.MB.Infected > 0 || statistics.MB.Grayware > 0 || statistics.PF.Infected > 0 || statistics.PF.Grayware > 0;
				// Checking were suspicious files found or not to set message status as Warning
				bool suspiciousFilesFound = statistics.MB.Suspicious > 0 || statistics.MB.Suspicious > 0 || statistics.PF.Suspicious > 0 || statistics.PF.Suspicious > 0;

				FSTrace.Trace( FSTrace.SEVR_INFO, "reportFile: {0}", reportFile );
				// FileMode.Create truncates any existing file, and FileShare.None blocks other
				// opens while writing. Any exception inside is caught below, where the partial
				// file is deleted.
				using ( System.IO.TextWriter tw = new System.IO.StreamWriter( new FileStream( reportFile, FileMode.Create, FileAccess.Write, FileShare.None), Encoding.UTF8 ) )
				{
						// Severity rises from info to warning for suspicious files, and to the
						// highest level when infections or grayware were found in either mailboxes
						// or public folders.
						uint sev = AlertSeverity.REPORT_INFO;
						if (infectionsFound)
						{
							sev = AlertSeverity.REPORT_SECR;
						}
						else if (suspiciousFilesFound)
						{
							sev = AlertSeverity.REPORT_WARN;
						}

						//Resolve scanning status string 
						string strStatus = "";
						// A status not listed here leaves the Status cell empty.
						switch ( sc_status )   {
						case SCAN_STATUS.ssODSSuccessful:
						case SCAN_STATUS.ssSODSSuccessful:
							strStatus = Localization.szScanSuccess;
							break;
						case SCAN_STATUS.ssODSAborted:
						case SCAN_STATUS.ssSODSAborted:
							strStatus = Localization.szScanAborted;
							break;
						case SCAN_STATUS.ssODSFailed :
						case SCAN_STATUS.ssSODSFailed :
							strStatus = Localization.szScanFailed;
							break;
						}

						//Resolve options strings
						string strMBMode = "";
						// Only modes 0–3 are mapped; any other value leaves the Mode cell empty.
						// The same holds for the public-folder switch below.
						switch (settings.MB.Mode)
						{
							case 0: strMBMode = "Disabled"; break;
							case 1: strMBMode = "Scan All Mailboxes"; break;
							case 2: strMBMode = "Scan Only Included Mailboxes"; break;
							case 3: strMBMode = "Scan All Except Excluded Mailboxes"; break;
						}

						string strPFMode = "";
						switch (settings.PF.Mode)
						{
							case 0: strPFMode = "Disabled"; break;
							case 1: strPFMode = "Scan All Folders"; break;
							case 2: strPFMode = "Scan Only Included Folders"; break;
							case 3: strPFMode = "Scan All Except Excluded Folders"; break;
						}					


						//Calculate the duration of the scanning
						TimeSpan ts = (finish_time - start_time);
						// TimeSpan text ends with a fraction after the last '.', which is cut off,
						// so "01:02:03.4560000" becomes "01:02:03". With no '.', the whole string
						// is kept.
						string strDuration = ts.ToString();
						int fractionIndex = strDuration.LastIndexOf(".");
						if (fractionIndex < 0)
							fractionIndex = strDuration.Length;

                        tw.WriteLine("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\" []>");
						// The key=value comments before the html element form a metadata header:
						// acknowledgement flag, creation time, severity, product identifier,
						// computer name, format version and encoding.
						tw.WriteLine("<!--ack=0-->");
						// DateTimeToUnix subtracts a UTC epoch from raw ticks, so the current time
						// is converted to UTC first.
						tw.WriteLine("<!--time=" + DateTimeToUnix(DateTime.Now.ToUniversalTime()).ToString() + "-->");
						tw.WriteLine("<!--severity=" + sev.ToString() + "-->");
						tw.WriteLine("<!--product=1.3.6.1.4.1.2213.20-->");
						tw.WriteLine("<!--computer name=" + AgentSupport.GetComputerDnsName().ToString() + "-->");
						tw.WriteLine("<!--version=2-->");
						tw.WriteLine("<!--encoding=utf-8-->");

						//Report header and statistics
						tw.WriteLine("<html>");
						tw.WriteLine("<head>");
						tw.WriteLine("<meta http-equiv='Content-Type' content='text/html; charset=utf-8'/>");
						// The title shows only the first three components of the executing
						// assembly's version.
						tw.WriteLine("<title>Examplesoft Anti-Virus for Microsoft Exchange, version " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + " - Scanning Report - " + DateTime.Now.ToString() + "</title>");
						tw.WriteLine("<style>");
						tw.WriteLine("  h1 {font-size:2em;color:black;margin:0.4em 0em;padding:0em;}");
						tw.WriteLine("  h2 {font-size:1.5em;color:#5a6ed2;margin:0.4em 0em;padding:0em;}");
						tw.WriteLine("  h3 {font-size:1.2em;color:black;margin:0.4em 0em;padding:0em;}");
						tw.WriteLine("  table {background:gray; width: 100%;}");
						tw.WriteLine("  td {background:white;padding: 2px 7px;vertical-align:top;}");
						tw.WriteLine("  th {background:gainsboro;padding: 2px 7px;vertical-align:top;text-align:left;font-weight:bold;}");
						tw.WriteLine("  ul {margin:5px 20px}");
						tw.WriteLine("  small {font-size:0.7em;font-weight:bold;color:black;}");
						tw.WriteLine("  textarea {width:100%;border:none;}");
						tw.WriteLine("</style>");
						tw.WriteLine("</head>");
						tw.WriteLine("<body style='font-family:arial,helvetica,sans-serif;font-size:1em;color:black;background:white;'>");
						tw.WriteLine("  <h1>Scanning Report</h1>");
						// The heading shows when the report was written, not the scan finish time.
						tw.WriteLine("  <h3>" + DateTime.Now.ToString() + "</h3>");
						tw.WriteLine("  <h2>Statistics</h2>");
						tw.WriteLine("  <table cellspacing='1'>");
						tw.WriteLine("\t\t\t<tr><th colspan='2'>Summary</th></tr>");
						// Times use the default DateTime.ToString of the current culture.
						tw.WriteLine("\t\t\t<tr><td>Status</td><td>" + strStatus.ToString() + "</td></tr>");
						tw.WriteLine("\t\t\t<tr><td>Scanning started:</td><td>" + start_time.ToString() + "</td></tr>");
						tw.WriteLine("\t\t\t<tr><td>Scanning finished:</td><td>" + finish_time.ToString() + "</td></tr>");
						tw.WriteLine("            <tr><td>Duration of scanning:</td><td>" + strDuration.Substring(0, fractionIndex) + "</td></tr>");
						tw.WriteLine("            <tr><th colspan='2'>Mailboxes</th></tr>");
						tw.WriteLine("\t\t\t<tr><td>Total Number of Mailboxes</td><td>" + statistics.MB.EntriesToScan + "</td></tr>");
						tw.WriteLine("\t\t\t<tr><td>Number of Processed Mailboxes</td><td>" + statistics.MB.EntriesScanned + "</td></tr>");
						tw.WriteLine("\t\t\t<tr><td>Number of Processed Items</td><td>" + statistics.MB.Scanned + "</td></tr>");
						tw.WriteLine("          <tr><td>Number of Infected Items</td><td>" + statistics.MB.Infected + "</td></tr>");
						tw.WriteLine("\t\t\t<tr><td>Number of Suspicious Items</td><td>" + statistics.MB.Suspicious + "</td></tr>");
						tw.WriteLine("\t\t\t<tr><td>Number of Grayware Items</td><td>" + statistics.MB.Grayware + "</td></tr>");
						tw.WriteLine("\t\t\t<tr><td>Number of Stripped Attachments</td><td>" + statistics.MB.Stripped + "</td></tr>");
						tw.WriteLine("\t\t\t<tr><th colspan='2'>Public folders</th></tr>");
						tw.WriteLine("\t\t\t<tr><td>Total Number of Public Folders</td><td>" + statistics.PF.EntriesToScan + "</td></tr>");
						tw.WriteLine("\t\t\t<tr><td>Number of Processed Public Folders</td><td>" + statistics.PF.EntriesScanned + "</td></tr>");
						tw.WriteLine("\t\t\t<tr><td>Number of Processed Items</td><td>" + statistics.PF.Scanned + "</td></tr>");
						tw.WriteLine("\t\t\t<tr><td>Number of Infected Items</td><td>" + statistics.PF.Infected + "</td></tr>");
						tw.WriteLine("\t\t\t<tr><td>Number of Suspicious Items</td><td>" + statistics.PF.Suspicious + "</td></tr>");
						tw.WriteLine("\t\t\t<tr><td>Number of Grayware Items</td><td>" + statistics.PF.Grayware + "</td></tr>");
						tw.WriteLine("\t\t\t<tr><td>Number of Stripped Attachments</td><td>" + statistics.PF.Stripped + "</td></tr>");						
						tw.WriteLine("  </table>");

                        // From here the Reports section shows the optional admin-address warning
                        // and then either the item table or a plain notice.
                        tw.WriteLine("\t<h2>Reports</h2>");
                        
                        //Warning about missing administrator mailbox address for alert and report forwarding
                        if (string.IsNullOrEmpty(settings.PF.admin_email_address))
                        {
                            // The warning depends only on the public-folder admin address and
                            // appears whether or not any items were collected.
                            tw.WriteLine("  " + PfProcessor.g_AdminMailboxAddressWarning + "<br/><br/>");
                        }

						if (rep_list.Count > 0)
						{
							//Report message and attachments table
							tw.WriteLine("\t<table cellspacing='1'>");
							tw.WriteLine("\t    <tr><th>Item</th><th>Reason</th><th>Action</th><th>Quarantine ID</th></tr>");
							foreach (ReportItem item in rep_list)
							{
                                string sRes;

                                // The flag comes from the type mask in AddReportItem. The threat
                                // name is URL-escaped for the query and then HTML-encoded for the
                                // attribute, and a null threat yields an empty query.
                                if (item.m_reportAsInfection)
                                {
                                    //generate link to virus info database
                                    sRes = "<a href='http://cgi.examplesoft.example/cgi-bin/search.cgi?q="
                                        + HtmlText(Uri.EscapeDataString(item.m_Threat ?? string.Empty)) + "' target='_blank'>" + HtmlText(item.m_Threat) + "</a>";
                                }
                                else
                                {
                                    // A null threat stays null and so leaves the cell empty.
                                    sRes = HtmlText(item.m_Threat);
                                }
                                
                                string res = sRes;

                                // The item cell joins the encoded URL and the encoded attachment
                                // name with a backslash. Action and quarantine values are written
                                // through their default string form without encoding.
                                tw.WriteLine("\t    <tr><td>"
									+ HtmlText(item.m_Url) + "\\" + HtmlText(item.m_Attachment) + "</td><td>"
                                    + res + "</td><td>"
									+ item.m_Action + "</td><td>"
									+ item.m_Quarantined +
									"</td></tr>");
							}

							tw.WriteLine("\t</table>");
						}
						else
						{
							// Written when nothing was added since the last ClearReport.
							tw.WriteLine("There are no items to report");
						}
						

						//Scanning options

						tw.WriteLine("\t<h2>Options</h2>");
						tw.WriteLine("\t<table cellspacing='1'>");            
						tw.WriteLine("\t\t<tr><th colspan='2'>General</th></tr>");						
                        tw.WriteLine("\t\t<tr><td>Incremental Scanning</td><td>" + (settings.IncrementalScan ? Localization.szSettingOn : Localization.szSettingOff) + "</td></tr>");
						tw.WriteLine("\t\t<tr><td>Intelligent File Type Recognition</td><td>" + (settings.UseFileTypeRecognition ? Localization.szSettingOn : Localization.szSettingOff) + "</td></tr>");
						// The nested-message limit row is omitted when the value is zero or
						// negative.
						if (settings.MaxNestedLevel > 0)
						{
							tw.WriteLine("\t\t<tr><td>Max Levels of Nested Messages</td><td>" + settings.MaxNestedLevel + "</td></tr>");
						}
		
						tw.WriteLine("\t\t<tr><th colspan='2'>Mailboxes</th></tr>");
						tw.WriteLine("\t\t<tr><td>Mode</td><td>" + strMBMode + "</td></tr>");
						// The mailbox list appears only for mode 2 with included entries or mode 3
						// with excluded entries. Names are HTML-encoded.
						if (settings.MB.Mode == 2 && settings.MB.Included.Count > 0)
						{
							tw.WriteLine("\t\t<tr><td>Mailbox table</td><td><ul>");
							foreach (Settings.MailboxItem mb in settings.MB.Included)
							{
								tw.WriteLine("\t\t<li>" + HtmlText(mb.Name) + "</li>");
							}
							tw.WriteLine("\t\t</ul></td></tr>");
						}
						else if (settings.MB.Mode == 3 && settings.MB.Excluded.Count > 0)
						{
							tw.WriteLine("\t\t<tr><td>Mailbox table</td><td><ul>");
							foreach (Settings.MailboxItem mb in settings.MB.Excluded)
							{
								tw.WriteLine("\t\t<li>" + HtmlText(mb.Name) + "</li>");
							}
							tw.WriteLine("\t\t</ul></td></tr>");
						}

						tw.WriteLine("\t\t<tr><th colspan='2'>Public folders</th></tr>");
						tw.WriteLine("\t\t<tr><td>Mode</td><td>" + strPFMode + "</td></tr>");
						// Same rule as for mailboxes: mode 2 lists included folders, mode 3 lists
						// excluded folders, and only when the list is non-empty.
						if (settings.PF.Mode == 2 && settings.PF.Included.Count > 0)
						{
							tw.WriteLine("\t\t<tr><td>Folders table</td><td><ul>");
							foreach (Settings.PubfolderItem pf in settings.PF.Included)
							{
								tw.WriteLine("\t\t<li>" + HtmlText(pf.Name) + "</li>");
							}
							tw.WriteLine("\t\t</ul></td></tr>");
						}
						else if (settings.PF.Mode == 3 && settings.PF.Excluded.Count > 0)
						{
							tw.WriteLine("\t\t<tr><td>Folders table</td><td><ul>");
							foreach (Settings.PubfolderItem pf in settings.PF.Excluded)
							{
								tw.WriteLine("\t\t<li>" + HtmlText(pf.Name) + "</li>");
							}
							tw.WriteLine("\t\t</ul></td></tr>");
						}

						tw.WriteLine("\t\t<tr><th colspan='2'>Attachment filtering</th></tr>");
						tw.WriteLine("\t\t<tr><td>Strip Attachments</td><td>" + (settings.AttachFiltering.Enabled ? Localization.szSettingOn : Localization.szSettingOff) + "</td></tr>");
						// Detail rows are written only when the feature is on; each
						// DumpReportSetting call adds its row to the same options table.
						if (settings.AttachFiltering.Enabled)
						{
							DumpReportSetting("Attachments To Strip", settings.AttachFiltering.AttachmentsToStrip, tw);
                            DumpReportSetting("Exclusions", settings.AttachFiltering.Exclusions, tw);
                            tw.WriteLine("\t\t<tr><td>Quarantine Stripped Attachments</td><td>" + (settings.AttachFiltering.Quarantine ? Localization.szSettingOn : Localization.szSettingOff) + "</td></tr>");
                            DumpReportSetting("Do Not Quarantine These Attachments", settings.AttachFiltering.QuarantineExclusions, tw);
                            DumpReportSetting(settings.AttachFiltering.Replacement, tw);
                        }

						tw.WriteLine("\t\t<tr><th colspan='2'>Virus Scanning</th></tr>");
                        tw.WriteLine("\t\t<tr><td>Scan Messages for Viruses</td><td>" + (settings.VirusScanning.Enabled ? Localization.szSettingOn : Localization.szSettingOff) +"</td></tr>");
                        // The grayware and archive sections sit inside this branch, so disabling
                        // virus scanning omits both headings and all their rows.
                        if (settings.VirusScanning.Enabled)
						{										
							tw.WriteLine("\t\t<tr><td>Heuristic Scanning</td><td>" + (settings.VirusScanning.HeuristicScanning ? Localization.szSettingOn : Localization.szSettingOff) + "</td></tr>");
                            DumpReportSetting("Attachments To Scan", settings.VirusScanning.AttachmentsToScan, tw);
                            DumpReportSetting("Exclusions", settings.VirusScanning.Exclusions, tw);
                            tw.WriteLine("\t\t<tr><td>Attempt to Disinfect Infected Attachments</td><td>" + (settings.VirusScanning.AttemptToDisinfect ? Localization.szSettingOn : Localization.szSettingOff) + "</td></tr>");
							tw.WriteLine("\t\t<tr><td>Quarantine Infected Attachments</td><td>" + (settings.VirusScanning.Quarantine ? Localization.szSettingOn : Localization.szSettingOff) + "</td></tr>");
                            DumpReportSetting("Do Not Quarantine These Infections", settings.VirusScanning.QuarantineExclusions, tw);
                            DumpReportSetting(settings.VirusScanning.Replacement, tw);
							
							//grayware options							
							tw.WriteLine("\t\t<tr><th colspan='2'>Grayware Scanning</th></tr>");
							tw.WriteLine("\t\t<tr><td>Scan Messages for Grayware</td><td>" + (settings.Grayware.Enabled ? Localization.szSettingOn : Localization.szSettingOff) + "</td></tr>");
                            if (settings.Grayware.Enabled)
							{
								// Action 2 is shown as dropping the attachment; every other value
								// is shown as report only.
								tw.WriteLine("\t\t<tr><td>Action on Grayware</td><td>" + (settings.Grayware.Action == 2 ? "Drop Attachment" : "Report Only") + "</td></tr>");
                                DumpReportSetting("Grayware Exclusion List", settings.Grayware.GraywareExclusions, tw);
                                tw.WriteLine("\t\t<tr><td>Quarantine Dropped Grayware</td><td>" + (settings.Grayware.Quarantine ? Localization.szSettingOn : Localization.szSettingOff) + "</td></tr>");
                                DumpReportSetting("Do Not Quarantine These Grayware", settings.Grayware.QuarantineExclusions, tw);
                                DumpReportSetting(settings.Grayware.Replacement, tw);
							}
							//archive processing options
							tw.WriteLine("\t\t<tr><th colspan='2'>Archive Processing</th></tr>");						
							tw.WriteLine("\t\t<tr><td>Scan Archives</td><td>" + (settings.ArchiveProcessing.Enabled ? Localization.szSettingOn : Localization.szSettingOff) + "</td></tr>");
							if (settings.ArchiveProcessing.Enabled)
							{								
                                DumpReportSetting("List of Files to Scan Inside Archives", settings.ArchiveProcessing.AttachmentsToScan, tw);
                                DumpReportSetting("Exclusions", settings.ArchiveProcessing.Exclusions, tw);
                                tw.WriteLine("\t\t<tr><td>Detect Disallowed Files Inside Archives</td><td>" + (settings.ArchiveProcessing.DetectDisallowedFiles ? Localization.szSettingOn : Localization.szSettingOff ) + "</td></tr>");
								// The disallowed-file list row appears only when detection is on;
								// the limit and action rows follow either way.
								if (settings.ArchiveProcessing.DetectDisallowedFiles)
								{
                                    DumpReportSetting("List of Disallowed Files to Detect Inside Archives", settings.ArchiveProcessing.DisallowedFiles, tw);
								}
                                tw.WriteLine("\t\t<tr><td>Max Levels in Nested Archives</td><td>" + settings.ArchiveProcessing.MaxNestedLevel + "</td></tr>");
								// For each of these three actions, 1 is shown as Drop and any
								// other value as Pass through.
								tw.WriteLine("\t\t<tr><td>Action on Max Nested Archives</td><td>" + (settings.ArchiveProcessing.ActionOnExceededNestLevels == 1 ? "Drop" : "Pass through") + "</td></tr>");
								tw.WriteLine("\t\t<tr><td>Action on Password Protected Archives</td><td>" + (settings.ArchiveProcessing.ActionOnPwdProtectedArchives == 1 ? "Drop" : "Pass through") + "</td></tr>");
								tw.WriteLine("\t\t<tr><td>Action on Archives with Disallowed Files</td><td>" + (settings.ArchiveProcessing.ActionOnArchivesWithDisallowedFiles == 1 ? "Drop" : "Pass through") + "</td></tr>");
                                tw.WriteLine("\t\t<tr><td>Quarantine Dropped Archives</td><td>" + (settings.ArchiveProcessing.QuarantineDropped ? Localization.szSettingOn : Localization.szSettingOff) + "</td></tr>");
							}
						}
						
						// Closes the single options table opened before the General heading.
						tw.WriteLine("\t</table>");

						//Report footer information
						tw.WriteLine("  <hr noshade=\"noshade\"/>");
						tw.WriteLine("  <small style=\"font-size:0.7em;font-weight:bold;color:black;\">Copyright Âc 1998-2010 <a href=\"http://www.examplesoft.example/\" target=\"_blank\">Examplesoft Corporation</a></small><br/><br/>");
						tw.WriteLine("<small style=\"font-size:0.7em;font-weight:bold;color:black;\">");
						tw.WriteLine("Examplesoft assumes no responsibility for material created or published by third parties that Examplesoft World Wide Web pages have a link to.");
						tw.WriteLine("Unless you have clearly stated otherwise, by submitting material to any of our servers, for example by");
						tw.WriteLine("E-mail or via our Examplesoft's CGI E-mail, you agree that the material you make available may be");
						tw.WriteLine("published in the Examplesoft World Wide Pages or hard-copy publications.");
						tw.WriteLine("You will reach Examplesoft public web site by clicking on underlined links. While doing this,");
						tw.WriteLine("your access will be logged to our private access statistics with your domain name.");
						tw.WriteLine("This information will not be given to any third party.");
						tw.WriteLine("You agree not to take action against us in relation to material that you submit. Unless you have clearly");
						tw.WriteLine("stated otherwise, by submitting material you warrant that Examplesoft may incorporate any concepts");
						tw.WriteLine("described in it in the Examplesoft products/publications without liability.</small>");
						tw.WriteLine("</body>");
						tw.WriteLine("</html>");
						// Flush and Close run before the using block disposes the writer, so the
						// full report is on disk before success is set.
						tw.Flush();
						tw.Close();
				}
				// Reached only after the writer is disposed without error, so a failure while
				// closing also counts as failure.
				success = true;
			}
            catch (Exception ex)
            {
                // If the exception came before the path was chosen, reportFile is null and
                // File.Exists returns false, so no delete is attempted.
                FSTrace.Trace(FSTrace.SEVR_ERR, "error {0}\r\n{1}", ex.Message, ex.StackTrace);
                success = false;

                //delete incomplete html report
                if (File.Exists(reportFile))
                    File.Delete(reportFile);
            }
            
            // Post-processing runs only for a fully written file.
            if (success)
			{
				//set report for scan task
                if (!string.IsNullOrEmpty(settings.TaskID))
                {
                    // The report is attached to the task whenever a TaskID exists, even if sending
                    // fails afterwards.
                    Settings.SetTaskReport(fsmaProvider, settings.TaskID, reportFile);
                }

                if (!settings.IsStandaloneMode)
                {
                    // An infectionsFound value is computed again here because the earlier one
                    // belongs to the try block's scope.
                    try
                    {
                        //prepare and send alert and report
                        bool infectionsFound = statistics.MB.Infected > 0 || statistics.MB.Grayware > 0 || statistics.PF.Infected > 0 || statistics.PF.Grayware > 0;                    
                        NrbReport nrb = new NrbReport(fsmaProvider);
                        // The send result replaces success, so a failed send makes CreateReport
                        // return false although the file exists.
                        success = nrb.SendReport(sc_status, reportFile, infectionsFound);
                    }
                    catch (Exception ex)
                    {
                        // Send errors are logged and turned into a false return rather than
                        // propagated.
                        FSTrace.Trace(FSTrace.SEVR_ERR, "NrbReport::SendReport error {0}\r\n{1}", ex.Message, ex.StackTrace);
                        success = false;
                    }
                }
                else
                {
                    // Standalone mode keeps success from the file write alone.
                    FSTrace.Trace(FSTrace.SEVR_INFO, "Skip sending scan report and alert.");
                }
			}

			return success;
		}

        //Encode plain text for output inside the HTML report
        private static string HtmlText(string s)
        {
            // Null or empty input is returned unchanged; a null result concatenates as an empty
            // string.
            if (string.IsNullOrEmpty(s))
                return s;

            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    // Encodes the five characters that matter in element text and in single- or
                    // double-quoted attributes; all other characters pass through.
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '"': sb.Append("&quot;"); break;
                    case '\'': sb.Append("&#39;"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        //DateTime conversion to Unix time ( number of seconds since 1 January 1970 )
        private long DateTimeToUnix(DateTime dt)
        {            
            // The constant is the tick count of the Unix epoch, and one second is 10,000,000
            // ticks. Integer division truncates toward zero. DateTime.Kind is not checked, so the
            // caller must pass UTC.
            return ((dt.Ticks - 621355968000000000) / 10000000);
        }
    }
}
