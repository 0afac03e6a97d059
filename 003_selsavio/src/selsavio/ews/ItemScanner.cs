/*
 * Scans one Exchange item fetched through EWS, with its body and attachments, and records the
 * findings in shared statistics. Scan first captures the top-level message properties; ProcessItem
 * then scans the HTML body and walks the attachments, recursing into attached items up to the
 * configured nesting limit. Each file attachment is downloaded to a temporary file, optionally
 * typed with FTR, checked against the stripping rules and then handed to ScanAttachment for virus
 * and grayware scanning. Findings collect in a per-item results map, and removed content is
 * replaced by an info attachment added to the top-level item. All EWS changes go through the
 * service binding in ItemScanningParams, and a signalled stop event skips the final statistics and
 * report update.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading;

using JalviBex.WA.Utils;
using JalviBex.AntiVirus.Utils;
using JalviBex.AntiVirus.Msgs;
using JalviBex.FileTypeRecognition;

namespace selsavio.ews
{
    class ItemScanner
    {
        /// <summary>
        /// Threat texts that ScanAttachment compares against sc.Threat, ignoring case, to choose
        /// the archive-related setting that decides removal.
        /// </summary>
        static string m_sPassArch = "Password protected archive";
        static string m_sNestArch = "Exceeded maximum nesting level";

        /// <summary>
        /// Together these match a threat text that starts with the first word, ignoring case, and
        /// contains the second word, with case.
        /// </summary>
        static string m_sDisallowedFileInsideArch1 = "Disallowed";
        static string m_sDisallowedFileInsideArch2 = "inside";

        /// <summary>
        /// Everything here is per item: one ItemScanner handles a single ItemScanningParams, and
        /// its results map collects only that item's findings.
        /// </summary>
        ItemScanningParams param;
        Settings m_set;
        Statistics m_stat;
        CScanResultsMap m_results;
        /// <summary>
        /// Stays null until Scan calls GetTopLevelMessageProperties, so ProcessItem and the
        /// scanning helpers can only run after that call.
        /// </summary>
        FSMsgProperties m_properties;
        bool m_isMailbox;

        /// <summary>
        /// Construtcs ItemScanner with passed scanning parameters
        /// </summary>
        /// <param name="p">Inner parameters of scanning</param>
        public ItemScanner(ItemScanningParams p)
        {
            param = p;
            m_set = p.settings;
            m_stat = p.statistics;

            // Decides whether the totals in Scan go to the mailbox (MB) counters or the public
            // folder (PF) counters.
            m_isMailbox = !string.IsNullOrEmpty(p.mailboxName);

            m_results = new CScanResultsMap();
        }

        /// <summary>
        /// Performs scanning. (The job target)
        /// </summary>
        public void Scan()
        {
            bool bItemShouldBeRemoved = false;

            //
            // Gets usefull properties of message 
            //
            GetTopLevelMessageProperties(param.item);

            FSTrace.Trace(FSTrace.SEVR_INFO, "ScanItem: {0}::{1}", param.folderPath, m_properties.Subject);

            // The returned commit flag and the removal flag are not used here; at depth 1
            // ProcessItem deletes flagged nested items itself, and body cleaning is applied to the
            // item directly.
            ProcessItem(param.item, 1, out bItemShouldBeRemoved);

            // WaitOne(0) only polls the event without blocking; if the stop event is already
            // signalled, the statistics and report are skipped, even though the scan itself has
            // finished.
            if (!param.stopEvent.WaitOne(0))
            {
                if (m_isMailbox)
                {
                    m_stat.MB.Scanned = 1;
                    m_stat.MB.Infected = m_results.Infected;
                    m_stat.MB.Grayware = m_results.Grayware;
                    m_stat.MB.Stripped = m_results.Stripped;
                    m_stat.MB.Suspicious = m_results.Suspicious;
                    if (!string.IsNullOrEmpty(m_results.LastInfection))
                    {
                        m_stat.MB.SetLastInfection(m_results.LastInfection);
                    }                    
                }
                else
                {
                    m_stat.PF.Scanned = 1;
                    m_stat.PF.Infected = m_results.Infected;
                    m_stat.PF.Grayware = m_results.Grayware;
                    m_stat.PF.Stripped = m_results.Stripped;
                    m_stat.PF.Suspicious = m_results.Suspicious;
                    if (!string.IsNullOrEmpty(m_results.LastInfection))
                    {
                        m_stat.PF.SetLastInfection(m_results.LastInfection);
                    }                    
                }

                // The report entry is written only when at least one finding was inserted. Its
                // path is "Folder\Subject", with "..." when the subject is empty. For example,
                // FolderPath "Inbox" and an empty subject give "Inbox\...", and an empty
                // FolderPath gives an empty path.
                if (m_results.Items.Count > 0)
                {
                    StringBuilder subjectPath = new StringBuilder();
                    if (!string.IsNullOrEmpty(m_properties.FolderPath))
                    {
                        subjectPath.Append(m_properties.FolderPath);
                        subjectPath.Append(AgentSupport.folderDelimiter);
                        if (!string.IsNullOrEmpty(m_properties.Subject))
                        {
                            subjectPath.Append(m_properties.Subject);
                        }
                        else
                        {
                            subjectPath.Append("...");
                        }
                    }
                    m_stat.Report.AddReportItem(m_isMailbox, subjectPath.ToString(), ref m_results);
                }
            }
        }

        //----------------------------------------------
        //              Worker stuff
        //----------------------------------------------

        void GetTopLevelMessageProperties(ExchangeWebServices.ItemType it)
        {
            // Each field starts with a localized placeholder and is overwritten only when the item
            // supplies a non-empty value.
            string sender = Localization.szUnknownSender;
            string recipient = Localization.szUnknownRecipient;
            string subject = Localization.szNone;
            string messageId = Localization.szNone;
            
            // Only post items and messages carry a sender and an Internet message ID; any other
            // item type keeps the placeholders for both and contributes only its subject.
            if (it is ExchangeWebServices.PostItemType)
            {
                ExchangeWebServices.PostItemType pit = it as ExchangeWebServices.PostItemType;
                if (pit.From != null && pit.From.Item != null)
                {
                    sender = pit.From.Item.EmailAddress;
                }
                if (!string.IsNullOrEmpty(pit.InternetMessageId))
                {
                    messageId = pit.InternetMessageId;
                }
            }
            else
            {
                if (it is ExchangeWebServices.MessageType)
                {
                    ExchangeWebServices.MessageType mit = it as ExchangeWebServices.MessageType;
                    if (mit.From != null && mit.From.Item != null)
                    {
                        sender = mit.From.Item.EmailAddress;
                    }
                    if (!string.IsNullOrEmpty(mit.InternetMessageId))
                    {
                        messageId = mit.InternetMessageId;
                    }
                }
            }

            // Subject is common field
            if (!string.IsNullOrEmpty(it.Subject))
            {
                subject = it.Subject;
            }

            // Recipient 

            if (!string.IsNullOrEmpty(param.emailAddress))
            {
                // The recipient is the scanned mailbox's address from the parameters, not a
                // recipient read from the item.
                recipient = param.emailAddress;
            }
            m_properties = new FSMsgProperties(sender, recipient, subject, messageId, param.mailboxName, param.folderPath);
        }

        /// <summary>
        /// Collects the configured names of the replacement info files. IsItVirusInfoFile receives
        /// this list, so an info file added by AddAttInfoFile can be recognised and skipped on a
        /// later scan. Empty names are left out, so the list holds zero to three entries.
        /// </summary>
        List<string> GetReplacementFiles()
        {
            List<string> l = new List<string>();

                if (!string.IsNullOrEmpty(m_set.AttachFiltering.Replacement.Name))
                {
                    l.Add(m_set.AttachFiltering.Replacement.Name);
                }
                if (!string.IsNullOrEmpty(m_set.VirusScanning.Replacement.Name))
                {
                    l.Add(m_set.VirusScanning.Replacement.Name);
                }
                if (!string.IsNullOrEmpty(m_set.Grayware.Replacement.Name))
                {
                    l.Add(m_set.Grayware.Replacement.Name);
                }

            return l;
        }

        /// <summary>
        /// The main recursive message processing function
        /// </summary>
        /// <param name="it">Message being processed</param>
        /// <param name="depth">Nesting level</param>
        /// <returns></returns>
        bool ProcessItem(ExchangeWebServices.ItemType it, int depth, out bool bItemShouldBeRemoved)
        {
            // True when this item was changed through EWS (body removed, attachment removed or
            // added). The flags from the body, the nested items and the attachments are OR-ed
            // together.
            bool bCommitNeeded = false;
            bItemShouldBeRemoved = false;

            FSTrace.Trace(FSTrace.SEVR_INFO, "ProcessItem(NestedLevel:{0})", depth);

            // The body is scanned first. At a nested depth a bad body only sets
            // bItemShouldBeRemoved, so the parent can drop the whole attached item.
            bCommitNeeded |= ProcessItemBody(it, depth, ref bItemShouldBeRemoved);

            if (it.HasAttachments && it.Attachments!=null && it.Attachments.Length>0)
            {
                //
                // NB: attachment array can change if attachments are removed during scanning 
                // so let's go from the end to the beginning of the array.
                //
                for (int i = it.Attachments.Length - 1; i >= 0; i--)
                {
                    ExchangeWebServices.AttachmentType at = it.Attachments[i];
                    FSTrace.Trace(FSTrace.SEVR_INFO, "{0}", EwsSupport.GetTypeLastNamespaceElement(at.GetType()));

                    if (at is ExchangeWebServices.ItemAttachmentType)
                    {
                        //
                        // We need to process nested messages too
                        // One message may contain suspicious attachments which 
                        // in other case will passed through
                        //
                        if (!IsMaxNestedLevelExceeded(depth + 1))
                        {
                            FSTrace.Trace(FSTrace.SEVR_INFO, "Try to process nested Item");
                            ExchangeWebServices.ItemAttachmentType iat = EwsSupport.LoadItemAttachment(
                                                param.service, at as ExchangeWebServices.ItemAttachmentType);

                            bool nestedItemShouldBeRemoved;

                            // NB: scanning recursively calls inside
                            bCommitNeeded |= ProcessItem(iat.Item, depth + 1, out nestedItemShouldBeRemoved);

                            // A flagged nested item is deleted only from the top-level message.
                            // Deeper down, the flag is passed up, so the ancestor at depth 2 is
                            // removed as one attachment of the top-level message.
                            if (nestedItemShouldBeRemoved)
                            {
                                if (depth == 1)
                                {
                                    EwsSupport.RemoveAttachment(param.service, at);
                                }
                                else
                                {
                                    bItemShouldBeRemoved = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        //
                        // Process simple attachment
                        //
                        using (AgentTemporaryFile f = new AgentTemporaryFile())
                        {
                            // Any exception for this attachment is logged and the loop goes on
                            // with the next one, so one failing attachment does not stop the rest
                            // of the item.
                            try
                            {
                                ExchangeWebServices.FileAttachmentType fat = at as ExchangeWebServices.FileAttachmentType;
                                // A null attachment name becomes "" so the later name matching and
                                // report text don't receive null.
                                string sName = (fat.Name != null ? fat.Name : "");
                                long nSize = 0;
                                
                                FSTrace.Trace(FSTrace.SEVR_INFO, "Try to process FileAttachment:{0}", sName);

                                fat = EwsSupport.LoadFileAttachment(param.service, fat, f.Stream);
                                nSize = f.Size;

                                //
                                // Does the attachment matches the rules 
                                //
                                AttInfoProperties vip = null;
                                QTYPE qt = QTYPE.QUARANTINE_UNKNOWN;
                                // Info files that replaced earlier removed content are passed over
                                // without being scanned or filtered. The continue still disposes
                                // the temporary file, because it leaves the using block.
                                if (FSAttInfoSupport.IsItVirusInfoFile(sName, GetReplacementFiles(), f.Stream, ref vip, ref qt))
                                {
                                    //
                                    // We skip .txt file with information about that virus attachment has been removed
                                    //
                                    continue;
                                }

                                FileTypeInfo ftrInfo = null;
                                string ftrInfoString = "";
                                // FTR runs only when file type recognition is enabled; otherwise
                                // ftrInfo stays null and the matching below uses the attachment
                                // name alone.
                                if (m_set.UseFileTypeRecognition)
                                {
                                    //
                                    // Process FTR recognition for attachment
                                    // 
                                    ftrInfo = RecogniseByFTR(f.Stream);
                                    if (null != ftrInfo)
                                    {
                                        FSTrace.Trace(FSTrace.SEVR_INFO, "FTR Result : '{0}'", ftrInfo.Extension);

                                        // 
                                        // Construct string to be used with reason for notification
                                        // 
                                        StringBuilder s = new StringBuilder(1024);
                                        if (!string.IsNullOrEmpty(ftrInfo.ContentType))
                                        {
                                            s.Append("; Real type: ");
                                            s.Append(ftrInfo.ContentType);
                                        }
                                        if (!string.IsNullOrEmpty(ftrInfo.Description))
                                        {
                                            s.Append("; description: ");
                                            s.Append(ftrInfo.Description);
                                        }
                                        if (!string.IsNullOrEmpty(ftrInfo.Extension))
                                        {
                                            s.Append("; extensions: ");
                                            s.Append(ftrInfo.Extension);
                                        }
                                        // Newlines in the FTR texts become ';', so the reason
                                        // appended to the stripping message stays on one line.
                                        ftrInfoString = s.ToString().Replace('\n', ';');
                                    }
                                }

                                FSItemScanner sc = new FSItemScanner(sName, f, m_properties, m_set);

                                sc.Size = nSize.ToString();
                                sc.SetServer(AgentSupport.GetHostName());
                                // Cured content is written back only for attachments of the
                                // top-level item; at deeper levels a modified attachment is
                                // removed and not replaced.
                                sc.CanBeCured = (depth == 1);

                                // Attachment filtering runs before virus scanning; a stripped
                                // attachment is normally not scanned at all.
                                bool bMatches = ShouldAttachmentBeStripped(sName, ftrInfo);
                                bool bQuarantined = false;

                                if (bMatches)
                                {
                                    // Quarantine is used only when it is enabled and the name is
                                    // not on the quarantine exclusion list. Without quarantine the
                                    // attachment is still stripped.
                                    bool bQuarantine = m_set.AttachFiltering.Quarantine &&
                                        !JalviBex.AntiVirus.Utils.MatchList.doesListMatch(m_set.AttachFiltering.QuarantineExclusions, sName);
                                    FSTrace.Trace(FSTrace.SEVR_INFO, "quarantine:{0}", bQuarantine);

                                    f.Close();
                                    StringBuilder s = new StringBuilder(1024);
                                    s.Append("Attachment '");
                                    s.Append(sName);
                                    s.Append("' matches '");
                                    s.Append(m_set.AttachFiltering.AttachmentsToStrip.Name);
                                    s.Append("' stripping condition");
                                    if (!string.IsNullOrEmpty(ftrInfoString))
                                    {
                                        s.Append(ftrInfoString);
                                    }

                                    sc.Reason = s.ToString();

                                    if (bQuarantine)
                                    {
                                        bQuarantined = sc.QuarantineAttachment(QTYPE.QUARANTINE_DISALLOWED, sc.Reason);
                                        // If quarantining fails, bMatches becomes false: the
                                        // attachment stays, is reported as not stripped with the
                                        // suspicious entry type, and gets no info file. It can
                                        // then go on to virus scanning below.
                                        bMatches = bQuarantined;
                                    }

                                    string passed = "Was not stripped due to quarantine failure";
                                    CScanResult res = new CScanResult(sName, Localization.szUnallowedContent,
                                                bMatches ? Localization.szActionRemoved : passed,
                                                sc.isQuarantined ? sc.QuarantineID.ToString() : Localization.szNone,
                                                (ulong)nSize, AgentSupport.GetHostName(),
                                                bMatches ? ResultEntry.ResultEntryType.ResultEntryTypeQuarantineReplaceDelete :
                                                           ResultEntry.ResultEntryType.ResultEntryTypeSuspicious);

                                    m_results.insert(res);
                                    m_stat.AddToReportFile(param.folderPath, m_properties.Subject, sName, bMatches ? Localization.szActionRemoved : passed,
                                            sc.Reason, sc.QuarantineID);
                                    if (bMatches)
                                    {
                                        AddAttInfoFile(param.item, res);
                                    }
                                }

                                // ScanAttachment resets both flags. bMatches comes back true when
                                // the attachment must be removed, and bSaveChanges comes back true
                                // when the scanner modified it without requiring removal.
                                if (!bMatches && ShouldAttachmentBeScanned(sName, ftrInfo))
                                {
                                    bool bSaveChanges = false;
                                    ScanAttachment(sc, ref bMatches, ref bSaveChanges);
                                    if (!bMatches)
                                    {
                                        // A modified attachment is handled as remove-and-replace.
                                        // At depth 1 the rewritten stream is added first and the
                                        // original is then removed below. At deeper levels only
                                        // the removal happens.
                                        if (bSaveChanges)
                                        {
                                            bMatches = true;

                                            if (sc.CanBeCured)
                                            {
                                                // There is no sense to remove attachment and then add it back
                                                // if the Cure function isn't used
                                                
                                                // Add re-written attachment instead of the original
                                                try
                                                {
                                                    EwsSupport.AddFileAttachment(param.service, it,
                                                        sName, "application/octet-stream", f.Stream);
                                                }
                                                catch (Exception ae)
                                                {
                                                    FSTrace.Trace(FSTrace.SEVR_ERR, "AddFileAttachment() Failed {0}\r\n{1}\r\n{2}",
                                                        ae.Message, ae.InnerException, ae.StackTrace);
                                                }
                                            }

                                            bCommitNeeded = true;
                                        }
                                    }
                                }

                                // One path removes the attachment for every case: stripped,
                                // infected, or modified and re-added.
                                if (bMatches)
                                {
                                    EwsSupport.RemoveAttachment(param.service, at);
                                    bCommitNeeded = true;
                                }
                            }
                            catch (Exception e)
                            {
                                FSTrace.Trace(FSTrace.SEVR_ERR, "Attachments processing Failed {0}\r\n{1}\r\n{2}",
                                    e.Message, e.InnerException, e.StackTrace);
                            }

                        }
                    }
                }
            }
            else
            {
                FSTrace.Trace(FSTrace.SEVR_INFO, "attachment list is empty");
            }

            // Return value indicates if message should be saved.
            return bCommitNeeded;
        }

        bool ProcessItemBody(ExchangeWebServices.ItemType it, int depth, ref bool bItemShouldBeRemoved)
        {
            // Only non-empty HTML bodies are scanned; plain-text and empty bodies are left alone
            // and return false (no commit needed).
            if (null == it.Body ||
                it.Body.BodyType1 != ExchangeWebServices.BodyTypeType.HTML)
            {
                return false;
            }

            if (string.IsNullOrEmpty(it.Body.Value))
            {
                return false;
            }

            using (AgentTemporaryFile f = new AgentTemporaryFile())
            {
                try
                {
                    string sName = Localization.szMessageBody;

                    FSTrace.Trace(FSTrace.SEVR_INFO, "Try to process MessageBody");
                    //
                    // Save item body into temporary file
                    //
                    byte[] data = Encoding.UTF8.GetBytes(it.Body.Value);
                    // The body is written as UTF-8. SetLength trims the temporary file to exactly
                    // the written bytes, so nothing left in the file past them is scanned.
                    f.Stream.Write(data, 0, data.Length);
                    f.Stream.Flush();
                    f.Stream.SetLength(data.Length);
                    data = null;

                    using (FSItemScanner sc = new FSItemScanner(sName, f, m_properties, m_set))
                    {
                        // A body is never cured in place: it is either left as it is or cleared.
                        sc.CanBeCured = false;

                        //
                        // Scan the body
                        // 
                        bool bRemove = false;
                        bool bSaveChanges = false;

                        // The body is kept when scanning failed (false) or when the result did not
                        // call for removal.
                        if (!ScanAttachment(sc, ref bRemove, ref bSaveChanges) || !bRemove)
                        {
                            return false;
                        }

                        // At a nested level the body is not edited; the enclosing attachment is
                        // flagged for removal instead, and true is returned.
                        if (depth != 1)
                        {
                            bItemShouldBeRemoved = true;
                            return true;
                        }
            
                        FSTrace.Trace(FSTrace.SEVR_INFO, "Try To remove message body");

                        // The infected top-level body is replaced by an empty HTML document before
                        // the EWS update is sent.
                        it.Body.Value = "<HTML></HTML>";
                        EwsSupport.RemoveItemBody(param.service, it);
                        return true;
                    }
                }
                catch (Exception e)
                {
                    FSTrace.Trace(FSTrace.SEVR_ERR, "ProcessItemBody() Failed {0}\r\n{1}\r\n{2}", e.Message, e.InnerException, e.StackTrace);
                }
            }
            return false;
        }

        /// <summary>
        /// Scans one temporary file and sets bRemove and bSaveChanges from the result code and the
        /// settings. It also records the finding, writes the report line and adds an info file when
        /// removing. The return value is false only when an exception was caught; a clean result
        /// returns true with both flags false.
        /// </summary>
        bool ScanAttachment(FSItemScanner sc, ref bool bRemove, ref bool bSaveChanges)
        {
            const int SEVR_OK = 0;
            const int SEVR_SCAN_FAILED = -1;
            const int SEVR_PASSED_MAX_NESTED = 4;
            const int SEVR_PASSED_GREYWARE = 6;

            bool rv = true;
            bRemove = false;
            bSaveChanges = false;

            FSTrace.Trace(FSTrace.SEVR_INFO, "ScanAttachment('{0}'), '{1}'", sc.Name, sc.TemporaryFile);

            try
            {
                // Call the sub-function to do scanning

                JalviBex.Scip.Client.FScipScanResultCode scanRes = sc.Scan(param.stopEvent);
                FSTrace.Trace(FSTrace.SEVR_INFO, "sc.Scan() result : {0}, {1}", scanRes, sc.Threat);

                if (SEVR_OK == (int)scanRes)
                {
                    return rv;
                }

                // What the hell happened?!

                // Threat is a name of virus, if the name is unknown(In case of Suspicious Archive)
                // it will print an empty string and then we use default one = "Threat".
                if (string.IsNullOrEmpty(sc.Threat))
                {
                    sc.Threat = "Threat";
                }

                bool bQuarantined = false;
                bool bQuarantine = false;
                // By default the scanner's own verdicts apply: removal follows sc.Infected, and
                // saving happens only for a modified file that is not being removed.
                sc.Reason = sc.Threat;
                bRemove = sc.Infected;
                bSaveChanges = FSMessageItem.SRC_IS_MODIFIED(scanRes) && !bRemove;
                bool bPwdProtected = FSMessageItem.SRC_IS_INFECTED(scanRes);
                QTYPE qType = QTYPE.QUARANTINE_INFECTED;
                ResultEntry.ResultEntryType ResultEntryType = ResultEntry.ResultEntryType.ResultEntryTypeInfection;

                // For a failed scan the file is reported as suspicious, but never removed or
                // quarantined here.
                if ((int)scanRes == SEVR_SCAN_FAILED)
                {
                    qType = QTYPE.QUARANTINE_SCANFAILURE;
                    ResultEntryType = ResultEntry.ResultEntryType.ResultEntryTypeSuspicious;
                    bQuarantine = true;
                    bRemove = false;
                    bQuarantined = false;
                }
                else if ((int)scanRes == SEVR_PASSED_GREYWARE)
                {
                    qType = QTYPE.QUARANTINE_GRAYWARE;
                    ResultEntryType = ResultEntry.ResultEntryType.ResultEntryTypeGrayware;

                    // NB: Grayware currently returns with rather verbose name strings that
                    // just happen to start with the grayware name (ie. RiskTool.MacroTool:"Wordpad").
                    // We'll strip off the quoted string here to make the checks for user-specified
                    // grayware exclusions work later.
                    int n = sc.Threat.IndexOf(" ");
                    if (n > 0)
                    {
                        sc.Threat = sc.Threat.Remove(n).Trim();
                    }

                    // In this branch a true bQuarantine means the grayware is passed through.
                    // Action 0 or 1, or a match in the exclusion list, passes it. Otherwise Action
                    // 2 or higher removes it. Example: Action 2 and no exclusion match gives
                    // bQuarantine false and bRemove true.
                    bQuarantine = (m_set.Grayware.Action <= 1);

                    if (!bQuarantine && JalviBex.AntiVirus.Utils.MatchList.doesListMatch(m_set.Grayware.GraywareExclusions, sc.Threat))
                    {
                        FSTrace.Trace(FSTrace.SEVR_INFO, "This Greyware is in 'GraywareExclude' list");
                        bQuarantine = true;
                    }

                    if (!bQuarantine)
                    {
                        bRemove |= (m_set.Grayware.Action > 0); 
                    }
                    else
                    {
                        FSTrace.Trace(FSTrace.SEVR_INFO, "This Greyware is to be passed through");
                    }
                }
                else if ((int)scanRes == SEVR_PASSED_MAX_NESTED)
                {
                    qType = QTYPE.QUARANTINE_SUSPICIOUS;
                    ResultEntryType = ResultEntry.ResultEntryType.ResultEntryTypeSuspicious;

                    // Each archive case is removed only when its action setting is above 0. A
                    // threat text that matches no case is kept and reported as suspicious.
                    if (0 == String.Compare(sc.Threat, m_sPassArch, true))
                    {
                        bRemove |= (m_set.ArchiveProcessing.ActionOnPwdProtectedArchives > 0);
                    }
                    else if (0 == String.Compare(sc.Threat, m_sNestArch, true))
                    {
                        bRemove |= (m_set.ArchiveProcessing.ActionOnExceededNestLevels > 0);
                    }
                    else if (0 == String.Compare(sc.Threat, 0, m_sDisallowedFileInsideArch1, 0, m_sDisallowedFileInsideArch1.Length, true) &&
                        sc.Threat.Contains(m_sDisallowedFileInsideArch2))
                    {
                        qType = QTYPE.QUARANTINE_DISALLOWED;
                        bRemove |= (m_set.ArchiveProcessing.ActionOnArchivesWithDisallowedFiles > 0);
                    }
                    else
                    {
                        bRemove = false;
                        bQuarantined = false;
                    }

                    // Removed archive findings are quarantined only when QuarantineDropped is set.
                    // A kept file has bQuarantine true, and that blocks the quarantine call below.
                    bQuarantined |= (bRemove && m_set.ArchiveProcessing.QuarantineDropped);
                    bQuarantine = !bRemove;
                }

                // Infected and grayware files count as already quarantined, so the explicit
                // quarantine below can only happen for the archive cases. Example: a removed
                // password-protected archive with QuarantineDropped set, not yet quarantined by
                // the scanner, is quarantined here.
                bool bAttachmentIsQuarantined = (JalviBex.AntiVirus.Utils.QTYPE.QUARANTINE_INFECTED == qType ||
                                                 JalviBex.AntiVirus.Utils.QTYPE.QUARANTINE_GRAYWARE == qType 
                                                 ? true : sc.isQuarantined);

                if (bQuarantined && !bAttachmentIsQuarantined && !bQuarantine)
                {
                    sc.QuarantineAttachment(qType, sc.Reason);
                }
                // The reported action is "removed", "disinfected" when the scan result flag read
                // above is set, or "none".
                sc.Action = (bRemove ? Localization.szActionRemoved : (bPwdProtected ? Localization.szActionDisinfected : Localization.szNone));

                ulong nSize = 0;
                // If Size is not a valid number (for example, never set), TryParse leaves nSize at
                // 0.
                ulong.TryParse(sc.Size, out nSize);
                CScanResult res = new CScanResult(sc.Name, sc.Threat, 
                                        sc.Action, 
                                        sc.isQuarantined ? sc.QuarantineID.ToString() : Localization.szNone,
                                        nSize, sc.Props.Server, 
                                        ResultEntryType);

                m_results.insert(res);
                m_stat.AddToReportFile(param.folderPath, m_properties.Subject, sc.Name, sc.Action, sc.Reason, sc.QuarantineID);
                if (bRemove)
                {
                    AddAttInfoFile(param.item, res);
                }
            }
            catch (Exception e)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "ScanAttachment() Failed {0}\r\n{1}", e.Message, e.StackTrace);
                rv = false;
            }

            return rv;
        }

        /// <summary>
        /// Builds the info file that replaces removed content and attaches it to the item passed
        /// in. Callers always pass the top-level item (param.item), even for findings inside nested
        /// items. Returns false when no replacement name is configured for the finding's category,
        /// or when an exception occurs.
        /// </summary>
        bool AddAttInfoFile(ExchangeWebServices.ItemType it, CScanResult info)
        {
            bool rv = false;

            int quarantined;
            ResultEntry.ResultEntryType entryType;

            try
            {

                quarantined = 2;   

                entryType = info.Type;

                //
                // Construct virus info file 
                //
                AttInfoProperties aip = new AttInfoProperties(
                                            info.AttachmentName,
                                            info.AttachmentSize.ToString(),
                                            ResultEntry.ResultEntryTypeToString(entryType),
                                            info.VirusName,
                                            info.ServerName,
                                            info.Quarantined,
                                            quarantined.ToString());

                Settings.ReplacementFile rf;

                // Masking keeps only the category bits of the entry type: infections use the virus
                // scanning replacement, grayware uses the grayware replacement, and every other
                // type uses the attachment filtering replacement.
                switch ((int)entryType & (int)ResultEntry.ResultEntryType.ResultEntryTypeMask)
                {
                    case (int)ResultEntry.ResultEntryType.ResultEntryTypeInfection:
                        rf = m_set.VirusScanning.Replacement;
                        break;
                    case (int)ResultEntry.ResultEntryType.ResultEntryTypeGrayware:
                        rf = m_set.Grayware.Replacement;
                        break;
                    default:
                        rf = m_set.AttachFiltering.Replacement;
                        break;
                }

                // An empty replacement name turns info files off for that category, so nothing is
                // added.
                if (string.IsNullOrEmpty(rf.Name))
                {
                    return false;
                }

                byte[] data = FSAttInfoSupport.CreateVirusInfoFile(aip, rf.Text);

                using (MemoryStream ms = new MemoryStream(data))
                {
                    EwsSupport.AddFileAttachment(param.service, it, rf.Name, 
                        "application/octet-stream", ms);
                }

                rv = true;
            }
            catch (Exception ae)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "AddAttInfoFile() Failed {0}\r\n{1}\r\n{2}", ae.Message, ae.InnerException, ae.StackTrace);
                rv = false;
            }
            return rv;
        }

        bool IsMaxNestedLevelExceeded(int depth)
        {
            // A MaxNestedLevel of 0 or less means no limit, so nested items are always processed.
            if (m_set.MaxNestedLevel > 0)
            {
                if (depth > m_set.MaxNestedLevel)
                {
                    FSTrace.Trace(FSTrace.SEVR_INFO, "MaxNestedLevel...");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Filtering disabled means nothing is stripped. Otherwise the name, the exclusions and the
        /// strip list decide, with the FTR extension (or null) passed along so the detected type
        /// can also be matched.
        /// </summary>
        bool ShouldAttachmentBeStripped(string name, FileTypeInfo ftrInfo)
        {
            bool v = false;
            if (m_set.AttachFiltering.Enabled)
            {
                v = MatchList.attachmentShouldBeProcessed(
                            name, 
                            m_set.AttachFiltering.Exclusions, 
                            m_set.AttachFiltering.AttachmentsToStrip, 
                            (null!=ftrInfo? ftrInfo.Extension: null));
            }
            FSTrace.Trace(FSTrace.SEVR_INFO, "ShouldAttachmentBeStripped({0}) : {1}", name, v);
            return v;
        }

        /// <summary>
        /// Same matching as the stripping check, but with the virus scanning exclusions and scan
        /// list; scanning disabled means false for every attachment.
        /// </summary>
        bool ShouldAttachmentBeScanned(string name, FileTypeInfo ftrInfo)
        {
            bool v = false;
            if (m_set.VirusScanning.Enabled)
            {
                v = MatchList.attachmentShouldBeProcessed(
                            name, 
                            m_set.VirusScanning.Exclusions, 
                            m_set.VirusScanning.AttachmentsToScan, 
                            (null!=ftrInfo? ftrInfo.Extension: null));
            }
            FSTrace.Trace(FSTrace.SEVR_INFO, "ShouldAttachmentBeScanned({0}) : {1}", name, v);
            return v;
        }
        /// <summary>
        /// Applies FTR recognition  
        /// </summary>
        /// <param name="stm">Stream attachment</param>
        /// <returns>FileTypeInfo - if attachment has been recognized; Otherwise - null</returns>
        static FileTypeInfo RecogniseByFTR(Stream stm)
        {
            // Returns null in each failure case: FTR not initialised (AgentSupport.ftrInit not
            // done or failed), an exception during recognition, or a result with an empty
            // extension. Callers treat null as "type unknown".
            try
            {
                FileTypeInfo ftrInfo = null;

                //
                // Invoke FTR 
                // 
                Library ftrLib = AgentSupport.FTR;
                if (null == ftrLib)
                {
                    FSTrace.Trace(FSTrace.SEVR_ERR, "FTR is not initialized");
                    return null;
                }
                else
                {
                    ftrInfo = ftrLib.Recognize(stm);
                }

                if ((null!=ftrInfo) && string.IsNullOrEmpty(ftrInfo.Extension))
                {
                    //
                    // It may happen that FTR recognizes type, but it returns empty extension, 
                    // so let's fake this like we cannot recognize attachment.
                    // Such situation is wrong, because FTR should return at least something 
                    // like 'unknown'
                    //
                    FSTrace.Trace(FSTrace.SEVR_WARN, "FileTypeInfo has empty Extension(s)");
                    ftrInfo = null;
                }
                return ftrInfo;
            }
            catch (Exception)
            {
            }
            return null;
        }
    }

    /// <summary>
    /// Inner structure helper method only. 
    /// Accumulates scanning parameters.
    /// </summary>
    /// 
    class ItemScanningParams
    {
        public string mailboxName;
        public string emailAddress;
        public string folderPath;
        public ExchangeWebServices.ExchangeServiceBinding service;
        public ExchangeWebServices.ItemType item;
        public Settings settings;
        public Statistics statistics;
        public ManualResetEvent stopEvent;

        public ItemScanningParams(string _mailboxName, string _emailAddress, string _folderPath,
                                ExchangeWebServices.ExchangeServiceBinding _service, ExchangeWebServices.ItemType _item,
                                Settings _settings, Statistics _statistics, ManualResetEvent _stopEvent)
        {
            mailboxName = _mailboxName;
            emailAddress = _emailAddress;
            folderPath = _folderPath;
            service = _service;
            item = _item;
            settings = _settings;
            statistics = _statistics;
            stopEvent = _stopEvent;
        }
    }
}
