/*
 * Wraps a mail item held in a temporary file for virus and grayware scanning, and acts on the
 * result. Scan passes the object itself, with a stop event, to the native dfsm_ScanContent2 call.
 * The interface members give a scanner the option string, the disinfect and quarantine flags,
 * positioned reads and writes on the file, and a Quarantine callback. The m_Stream and
 * m_StreamType fields are the state shared by those reads and writes. Quarantine weighs the
 * settings and exclusion lists, then QuarantineAttachment hands the item's metadata to
 * QuarantineManager.
 */
namespace selsavio.ews
{
    using System;
    using System.Diagnostics;
    using System.Text;
    using JalviBex.AntiVirus.Utils;
    using JalviBex.Scip.Client;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// The stream is borrowed from m_File and reopened on demand; the m_Stream and m_StreamType
    /// pair records which direction was last opened.
    /// </summary>
    internal class FSItemScanner : FSMessageItem, SM_CONTEXT_IF, IDisposable
    {
        private Settings m_set = null;
        private Stream m_Stream = null;
        private FSStreamType m_StreamType;
        private bool m_CanBeCured = true;
        private long m_quarantineId = -1;
        private AgentTemporaryFile m_File;

        public Settings scanSettings
        {
            get { return m_set; }
        }

        /// <summary>
        /// closeStream only drops the stream reference and resets the type, so Dispose and the
        /// finalizer clear references and do not close the stream itself.
        /// </summary>
        public virtual void Dispose()
        {
            closeStream();
            m_set = null;
        }
        //===========================================================

        ~FSItemScanner()
        {
            closeStream();
            m_set = null;
        }

        public FSItemScanner( string name, AgentTemporaryFile file, FSMsgProperties props, Settings scanSettings ) : base( name, props )
        {
            this.m_File = file;
            this.m_set = scanSettings;
            m_Stream = null;
            m_StreamType = FSStreamType.Unknown;
        }

        //===========================================================

        internal Stream getReadStream()
        {
            return getStream(FSStreamType.Read);
        }

        internal Stream getWriteStream()
        {
            return getStream(FSStreamType.Write);
        }

        /// <summary>
        /// Read and write requests both return the same m_File.Stream; sType is only recorded so
        /// that ReadStream and WriteStream can check the direction.
        /// </summary>
        internal virtual Stream getStream(FSStreamType sType)
        {
            m_StreamType = sType;
            m_Stream = m_File.Stream;
            return m_Stream;
        }

        internal virtual void closeStream()
        {
            m_StreamType = FSStreamType.Unknown;
            m_Stream = null;
        }

        //===========================================================
        // ISM_CONTEXT
        public long QuarantineID { get { return this.m_quarantineId; } }

        public bool isQuarantined { get { return m_quarantineId != -1; } }

        public string GetName() { return Name; }

        public string GetSource() { return Props.Sender; }

        public string GetDestination() { return Props.Recipient; }

        public void SetServer(string server) { Props.Server = server; }

        public FScipScanType GetScanningParams(ref FScipDirectionFlag puDirection, ref FScipQuarantine puQuarantine)
        {
            puDirection = FScipDirectionFlag.Unknown;
            // Quarantine is requested when either virus or grayware quarantine is enabled, and the
            // direction is always reported as Unknown.
            puQuarantine = (m_set.VirusScanning.Quarantine || m_set.Grayware.Quarantine) ? FScipQuarantine.QuarantineDetected : FScipQuarantine.DontQuarantine;
            // Disinfection is asked for only when the settings allow it and CanBeCured has not
            // been cleared; otherwise the scan is scan-only.
            return (m_set.VirusScanning.AttemptToDisinfect && m_CanBeCured) ? FScipScanType.ScanAndDisinfect : FScipScanType.ScanOnly;
        }

        public string GetScanOptions()
        {
            StringBuilder sb = new StringBuilder(2048);

            sb.Append("-virus-check=1");
            sb.Append(" -virus-heuristics=");
            sb.Append(m_set.VirusScanning.HeuristicScanning ? 1 : 0);
            sb.Append(" -greyware-check=");
            sb.Append(m_set.Grayware.Enabled ? 1 : 0);
            sb.Append(" -scan-archive=");
            sb.Append(m_set.ArchiveProcessing.Enabled ? 1 : 0);
            if (m_set.ArchiveProcessing.Enabled)
            {
                // A MaxNestedLevel of zero or less falls back to 255. For example, with archives
                // enabled and a level of 0, the output has -max-nested-archive=255 and
                // -suspect-nested-archive=0.
                bool isUserSpecified = (m_set.ArchiveProcessing.MaxNestedLevel > 0) ? true : false;
                int maxNested = isUserSpecified ? m_set.ArchiveProcessing.MaxNestedLevel : 255;
                sb.Append(" -archive-lftr-exe=1");
                sb.Append(" -archive-lftr-ole=1");
                sb.Append(" -max-nested-archive="); sb.Append(maxNested);
                sb.Append(" -suspect-nested-archive="); sb.Append((isUserSpecified && m_set.ArchiveProcessing.MaxNestedLevel != 0) ? 1 : 0);
                sb.Append(" -suspect-pwd-archive="); sb.Append(m_set.ArchiveProcessing.ActionOnPwdProtectedArchives == 0 ? 0 : 1);
                sb.Append(" -archive-included=\"");
                // The quoted include and exclude values are always emitted, even as empty quotes;
                // the lists are joined with newlines.
                if (m_set.ArchiveProcessing.AttachmentsToScan != null && m_set.ArchiveProcessing.AttachmentsToScan.Count > 0)
                {
                    sb.Append(m_set.ArchiveProcessing.AttachmentsToScan.ToString('\n'));
                }
                sb.Append("\" -archive-excluded=\"");
                if (m_set.ArchiveProcessing.Exclusions != null && m_set.ArchiveProcessing.Exclusions.Count > 0)
                {
                    sb.Append(m_set.ArchiveProcessing.Exclusions.ToString('\n'));
                }
                sb.Append("\"");
                // The disallowed-files option is added only when detection is on and the list has
                // entries.
                if (m_set.ArchiveProcessing.DetectDisallowedFiles && m_set.ArchiveProcessing.DisallowedFiles != null && m_set.ArchiveProcessing.DisallowedFiles.Count > 0)
                {
                    sb.Append(" -archive-disallowed=\"");
                    sb.Append(m_set.ArchiveProcessing.DisallowedFiles.ToString('\n'));
                    sb.Append("\"");
                }
            }
            string opt = sb.ToString();
            FSTrace.Trace(FSTrace.SEVR_INFO, "ScanOptions : {0}", opt);
            return opt;
        }

        public int ReadStream(UInt64 pos, byte[] buffer, UInt64 size, ref UInt64 readed)
        {
            try
            {
                readed = 0;
                // The read stream is (re)opened whenever no stream is held or the last one was
                // opened for writing, for example after NewStream.
                if (m_Stream == null || m_StreamType != FSStreamType.Read)
                {
                    m_Stream = getReadStream();
                }
                if (m_Stream == null)
                    return -2147467259;// E_FAIL
                //
                if (0 == pos)
                {	// rewind stream to the begin
                    // A read at offset 0 also records the file length in Size;
                    // QuarantineAttachment later parses that string back as the attachment size.
                    m_Stream.Seek(0, SeekOrigin.Begin);
                    ulong len = (ulong)m_Stream.Length;
                    Size = len.ToString();
                }
                m_Stream.Seek((long)pos, SeekOrigin.Begin);
                // Each call seeks to the absolute position, so callers may read out of order;
                // readed can be smaller than size near the end of the file.
                readed = (UInt64)m_Stream.Read(buffer, 0, (int)size);
            }
            catch (Exception e)
            {
                readed = 0;
                FSTrace.Trace(FSTrace.SEVR_ERR, "ReadStream() Failed : {0}", e.Message);
                return -2147467259;// E_FAIL
            }
            return 0;
        }

        /// <summary>
        /// Switches the shared stream to write mode; WriteStream fails until this has been called.
        /// </summary>
        public int NewStream()
        {
            try
            {
                closeStream();
                m_Stream = getWriteStream();
            }
            catch (Exception e)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "NewStream() Failed : {0}", e.Message);
                return -2147467259;// E_FAIL
            }
            if (m_Stream == null)
                return -2147467259;// E_FAIL
            return 0;
        }

        public int WriteStream(UInt64 pos, byte[] buffer, UInt64 size, ref UInt64 written)
        {
            try
            {
                written = 0;
                if (m_Stream == null || m_StreamType != FSStreamType.Write)
                {
                    return -2147467259;// E_FAIL
                }
                m_Stream.Seek((long)pos, SeekOrigin.Begin);
                m_Stream.Write(buffer, 0, (int)size);
                written = size;
                // A zero-length write marks the end of the rewrite: with pos 1000 and size 0, the
                // length is cut to 1000 and any old tail is dropped.
                if (size == 0)
                {	// Truncate stream at the end of operation
                    m_Stream.SetLength((long)(pos + written));
                }
            }
            catch (Exception e)
            {
                written = 0;
                FSTrace.Trace(FSTrace.SEVR_ERR, "WriteStream() Failed : {0}", e.Message);
                return -2147467259;// E_FAIL
            }
            return 0;	//S_OK
        }

        public void Quarantine(FScipScanResultCode rc, string threat, string server)
        {
            // The server is stored before any early return, so it is recorded even when nothing
            // gets quarantined.
            SetServer(server);

            if (SRC_IS_MODIFIED(rc))
                return;

            if (rc == FScipScanResultCode.CONTENT_IS_GREYWARE)
            {
                string name;
                // The grayware name is the text before the first space. For "Adware.X variant" the
                // name is "Adware.X". A null threat, or one with a space at index 0, is used
                // whole.
                int offset = threat != null ? threat.IndexOf(" ") : -1;
                if (offset > 0)
                    name = threat.Remove(offset).Trim();
                else
                    name = threat;

                // Action values of 1 or less let the item pass; a match in GraywareExclusions also
                // forces pass-through.
                bool passThru = m_set.Grayware.Action <= 1;
                FSTrace.Trace(FSTrace.SEVR_INFO, "Greyware: {0}, passThru: {1}", name, passThru);
                if (MatchList.doesListMatch(m_set.Grayware.GraywareExclusions, name))
                {
                    FSTrace.Trace(FSTrace.SEVR_INFO, "This Greyware is in 'GraywareExclude' list");
                    passThru = true;
                }
                if (passThru)
                    return;

                // The name without its suffix is checked against QuarantineExclusions, while the
                // full threat string is passed on as the reason details.
                bool quarantine = m_set.Grayware.Quarantine && !MatchList.doesListMatch(m_set.Grayware.QuarantineExclusions, name);
                if (quarantine)
                    QuarantineAttachment(QTYPE.QUARANTINE_GRAYWARE, threat);
            }
            else if (SRC_IS_INFECTED(rc))
            {
                FSTrace.Trace(FSTrace.SEVR_INFO, "Infection: {0}", threat);

                // For infections the full threat string, not a trimmed name, is matched against
                // the virus quarantine exclusions.
                bool moveToQuarantine = m_set.VirusScanning.Quarantine && !MatchList.doesListMatch(m_set.VirusScanning.QuarantineExclusions, threat);
                if (moveToQuarantine)
                    QuarantineAttachment(QTYPE.QUARANTINE_INFECTED, threat);
            }
        }

        public string TemporaryFile
        {
            get
            {
                return m_File != null ? m_File.Name : null;
            }
        }

        FScipScanResultCode result;
        public FScipScanResultCode Result
        {
            get
            {
                return result;
            }
            set
            {
                result = value;
            }
        }

        internal FScipScanResultCode Scan(ManualResetEvent stopEvent)
        {
            FScipScanResultCode rc = 0;
            int retry = 0;
            int ret = 0;

            // Each pass clears the item's threat fields first, so a retry never keeps data from
            // the failed pass.
            do
            {
                try
                {
                    this.Threat = "";
                    this.Reason = "";
                    this.Action = "";

                    this.Infected = false;
                    rc = 0; ret = 0;
                    string threatName = "";

                    // The object itself is passed as the scan context, along with the stop event;
                    // rc and threatName are filled by reference.
                    ret = BraveLixLibWrap.dfsm_ScanContent2(this, stopEvent, ref rc, ref threatName);
                    if (!string.IsNullOrEmpty(threatName))
                        Threat = threatName;
                }
                catch (Exception e)
                {
                    FSTrace.Trace(FSTrace.SEVR_ERR, "dfsm_ScanContent2() Failed : {0}", e.Message);
                    // An exception becomes E_UNEXPECTED with no result, so the loop ends without a
                    // retry.
                    ret = -2147418113;// E_UNEXPECTED;
                    rc = 0;
                    this.Threat = "";
                }
                finally
                {
                    // The stream is closed after every attempt, so the next attempt or a later
                    // ReadStream reopens it from m_File.
                    closeStream();
                }

                switch (rc)
                {
                    case FScipScanResultCode.CONTENT_IS_CLEAN:
                        Threat = "";
                        break;
                    case FScipScanResultCode.CONTENT_IS_INFECTED:
                    case FScipScanResultCode.CONTENT_IS_SUSPECTED:
                        // Both infected and suspected content set Infected; quarantined and
                        // greyware results leave the flags as they were reset.
                        Infected = true;
                        break;
                    case FScipScanResultCode.SRC_QUARANTINED:
                        break;
                    case FScipScanResultCode.CONTENT_IS_GREYWARE:
                        break;
                }

                if (ret == -2131755000) // FWK_E_SERVICE_UNAVAILABLE
                {
                    // The wait is 120000 ms, which the trace reports as 2 minutes.
                    retry = 120000;
                    FSTrace.Trace(FSTrace.SEVR_WARN, "object will be rescanned in {0} minutes", retry / 60000);
                    // If the stop event fires during the wait, ret is cleared and the loop exits
                    // with no result; after a timeout, ret still holds the unavailable code and
                    // the scan repeats.
                    if (stopEvent.WaitOne(retry, false))
                    {
                        ret = 0;
                        rc = 0;
                        this.Threat = "";
                    }
                }
            } while (ret == -2131755000);
            // A nonzero result that came without a threat name gets the localized unknown name, so
            // the displayed threat is never empty for a detection.
            if (rc != 0 && string.IsNullOrEmpty(Threat))
            {
                Threat = Localization.szUnknown;
            }
            result = rc;
            return rc;
        }

        public bool CanBeCured
        {
            get { return m_CanBeCured; }
            set { m_CanBeCured = value; }
        }

        /// <summary>
        /// Returns false only when the manager call throws. m_quarantineId is reset first, so
        /// isQuarantined is true only after a successful call in this method.
        /// </summary>
        public bool QuarantineAttachment(QTYPE reason, string reasonDetails)
        {
            bool result = true;
            m_quarantineId = -1;
            string recipients = "";
            if (!string.IsNullOrEmpty(Props.Recipient))
            {
                recipients = Props.Recipient;
                // A recipient containing @ is wrapped as <smtp:value>; other non-empty recipients
                // are passed as they are.
                if (recipients.Contains("@"))
                {
                    recipients = "<smtp:" + recipients + ">";
                }
            }
            
            using (CPropertyBag bag = new CPropertyBag(CPropertyBag.PropBagAttach))
            {
                bag.Append(8192u, Name);
                bag.Append(8197u, Props.Sender);
                bag.Append(8198u, recipients);
                bag.Append(8202u, Props.Subject);
                bag.Append(8199u, Props.MailboxName);
                bag.Append(8200u, Props.FolderPath);
                bag.Append(8194u, reasonDetails);

                uint attachmentSize = 0;
                // If Size is empty or not a number, TryParse leaves attachmentSize at 0, so the
                // size is reported as 0.
                uint.TryParse(Size, out attachmentSize);
                bag.Append(8195u, attachmentSize);

                using (QuarantineManager QMan = QuarantineManager.CreateInstance())
                {
                    FQM_QUARANTINE_ATTACHMENT_INFO attInfo;
                    attInfo = new FQM_QUARANTINE_ATTACHMENT_INFO();
                    attInfo.objectId = Name;
                    attInfo.sender = Props.Sender;
                    attInfo.recipients = recipients;
                    attInfo.subject = Props.Subject;
                    attInfo.reason = (int)reason;
                    attInfo.reasonDetails = reasonDetails;
                    attInfo.attachmentSize = (int)attachmentSize;
                    // The storage path is the temporary file's name, and m_File is read here
                    // without a null check.
                    attInfo.storagePath = m_File.Name;
                    attInfo.parentFolder = Props.FolderPath;
                    attInfo.mailbox = Props.MailboxName;
                    // The property bag is packed into metaData before the bag is disposed at the
                    // end of the using block.
                    attInfo.metaData = bag.GetPackedAsBSTR();
                    try
                    {
                        // The service-wide stop event is passed in, not the event given to Scan.
                        m_quarantineId = QMan.QuarantineAttachment(attInfo, SelsavioService.gStopEvent);
                    }
                    catch (Exception e)
                    {
                        FSTrace.Trace(FSTrace.SEVR_ERR, "QuarantineAttachment() Failed : {0}", e.Message);
                        m_quarantineId = -1;
                        result = false;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Unknown means no stream is currently held.
        /// </summary>
        internal enum FSStreamType
        {
            Unknown,
            Read,
            Write,
        };
    }
}
