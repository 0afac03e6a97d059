/*
 * Wraps each scannable piece of a mail message, either a MIME part or an entry of an attachment
 * collection, as an object that the scan call reaches back into. FSMessageItem holds the per-item
 * result fields. FSItemScanner implements the SM_CONTEXT_IF callbacks: it turns ScanSettings into
 * scan parameters and an option string, serves content through ReadStream, accepts replacement
 * content through NewStream and WriteStream, and decides on quarantine. Each item has at most one
 * open stream, tracked by m_Stream and m_StreamType, and the two subclasses supply the real read
 * and write streams and removal for their own container types. Scan drives one scan, closes the
 * stream after every attempt, and retries after a pause on the deadlock-protection result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Exchange.Data.Common;
using Microsoft.Exchange.Data.Common.EventLog;
using Microsoft.Exchange.Data.Common.SenderManagement;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Mime.Decoders;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport.Smtp.Tarpit;

using JalviBex.AntiVirus.Utils;
using JalviBex.Scip.Client;

namespace JalviBex.AntiVirus.Exchange.Transport
{
    /// <summary>
    /// Result record for one scanned item. Scan resets Threat, Reason, Action and Infected before
    /// each attempt, and ReadStream fills Size when the scanner starts reading from offset zero.
    /// </summary>
    internal class FSMessageItem
    {
        /// <summary>
        /// Kind of item; the constructor sets Attachment.
        /// </summary>
        internal enum Types
        {
            Attachment = 0,
            MessageBody,
            OleObject,
        };

        string m_Name;
        FSMsgProperties m_Props;
        string m_Threat;
        string m_Reason;
        string m_Action;
        /// <summary>
        /// Held as text; it keeps the localized not-available string until ReadStream reads from
        /// offset 0 and stores the stream length in bytes.
        /// </summary>
        string m_Size;
        bool m_Infected;	// Finction signals infection
        Types m_Type;

        public string Name
        {
            get
            {
                return m_Name;
            }

            set
            {
                m_Name = value;
            }
        }

        public FSMsgProperties Props
        {
            get
            {
                return m_Props;
            }

            set
            {
                m_Props = value;
            }
        }

        public string Threat
        {
            get
            {
                return m_Threat;
            }

            set
            {
                m_Threat = value;
            }
        }

        public string Reason
        {
            get
            {
                return m_Reason;
            }

            set
            {
                m_Reason = value;
            }
        }

        public string Action
        {
            get
            {
                return m_Action;
            }

            set
            {
                m_Action = value;
            }
        }

        public string Size
        {
            get
            {
                return m_Size;
            }

            set
            {
                m_Size = value;
            }
        }

        public bool Infected
        {
            get
            {
                return m_Infected;
            }

            set
            {
                m_Infected = value;
            }
        }

        public Types Type
        {
            get
            {
                return m_Type;
            }

            set
            {
                m_Type = value;
            }
        }

        public FSMessageItem(string name, FSMsgProperties props)
        {
            m_Name = name;
            m_Props = props;
            m_Threat = "";
            m_Reason = "";
            m_Action = "";
            m_Size = Localization.szNotAvailable;
            m_Type = Types.Attachment;
        }

        /// <summary>
        /// True when the scanner reports that it already changed the content (disinfected or
        /// deleted); Quarantine uses this to skip quarantining.
        /// </summary>
        internal static bool SRC_IS_MODIFIED(FScipScanResultCode rc)
        {
            if (rc == FScipScanResultCode.DETECTION_DISINFECTED || rc == FScipScanResultCode.DETECTION_DELETED)
                return true;

            return false;
        }

        /// <summary>
        /// Counts a plain detection and both outcomes where the content was modified.
        /// DETECTION_DISINFECTABLE and DETECTION_GRAYWARE are not included, so grayware takes its
        /// own branch in Quarantine.
        /// </summary>
        internal static bool SRC_IS_INFECTED(FScipScanResultCode rc)
        {
            if (rc == FScipScanResultCode.DETECTION_VIRUS || rc == FScipScanResultCode.DETECTION_DISINFECTED || rc == FScipScanResultCode.DETECTION_DELETED)
                return true;

            return false;
        }
    };


    /// <summary>
    /// Base scanner that owns at most one open stream per item. Its own getStream only hands back a
    /// stream that is already current and never opens one, so subclasses override getStream and
    /// Remove to reach real content.
    /// </summary>
    internal class FSItemScanner : FSMessageItem, SM_CONTEXT_IF, IDisposable
    {
        private ScanSettings m_set;	// weak ref to settings object
        /// <summary>
        /// When true, GetScanningParams asks for ScanOnly even if disinfection is enabled.
        /// </summary>
        private bool m_stopMessage;	// stop at first infection if true

        protected System.IO.Stream m_Stream = null;
        protected FSStreamType m_StreamType = FSStreamType.Unknown;
        /// <summary>
        /// Cached outcome of RecogniseByFTR. ftrCalled limits recognition to one run per item, and
        /// ftrFailed records that the run threw.
        /// </summary>
        internal FileTypeRecognition.FileTypeInfo ftrResult = null;
        internal bool ftrFailed = false;
        internal bool ftrCalled = false;

        public ScanSettings scanSettings
        {
            get
            {
                return m_set;
            }
        }


        #region IDisposable Members

        public virtual void Dispose()
        {
            closeStream();
        }

        #endregion

        internal System.IO.Stream getReadStream()
        {
            return getStream(FSStreamType.Read);
        }

        internal System.IO.Stream getWriteStream()
        {
            return getStream(FSStreamType.Write);
        }

        /// <summary>
        /// Returns the current stream only when it has the requested type and can seek; otherwise
        /// it closes that stream and returns null.
        /// </summary>
        internal virtual Stream getStream(FSStreamType sType)
        {
            if ((m_Stream != null) && (sType == this.m_StreamType) && (m_Stream.CanSeek) )
            {
                return m_Stream;
            }
           
            closeStream();
            return null;
        }

        internal virtual void Remove(bool bIsAttach)
        {
        }

        public FSItemScanner(string name, FSMsgProperties props, ScanSettings scanSettings, bool stopMessage)
            : base(name, props)
        {
            m_set = scanSettings;
            m_stopMessage = stopMessage;
            m_Stream = null;
            m_StreamType = FSStreamType.Unknown;
        }

        ~FSItemScanner()
        {
            closeStream();
            m_set = null;
        }


        #region SM_CONTEXT_IF Members

        public String GetName()
        {
            return this.Name;
        }

        public String GetSource()
        {
            return this.Props.Sender;
        }

        public String GetDestination()
        {
            return this.Props.Recipient;
        }

        /// <summary>
        /// Maps the configured message type to a scan direction, where anything other than inbound
        /// or outbound counts as internal, and the quarantine setting to a quarantine flag.
        /// Disinfection is requested only when it is enabled and m_stopMessage is false; for
        /// example, AttScanDisinfect true with stopMessage true gives ScanOnly.
        /// </summary>
        public FScipScanType GetScanningParams(ref FScipDirectionFlag puDirection, ref FScipQuarantine puQuarantine)
        {
            switch ((FSMessageType)m_set.mtype)
            {
                case FSMessageType.inboundMessage: puDirection = FScipDirectionFlag.Inbound; break;
                case FSMessageType.outboundMessage: puDirection = FScipDirectionFlag.Outbound; break;
                default: puDirection = FScipDirectionFlag.Internal; break;
            }
            puQuarantine = m_set.AttScanQuarantine ? FScipQuarantine.QuarantineDetected : FScipQuarantine.DontQuarantine;

            return (m_set.AttScanDisinfect && !m_stopMessage) ? FScipScanType.ScanAndDisinfect : FScipScanType.ScanOnly;
        }

        public void SetServer(String server)
        {
            this.Props.Server = server;
        }

        /// <summary>
        /// Builds the space-separated option string for the scanner. Grayware checking is 0 when
        /// grayware scanning is off or its action is pass-through. Archive options are appended
        /// only when archive scanning is on.
        /// </summary>
        public String GetScanOptions()
        {
            System.Text.StringBuilder buf = new System.Text.StringBuilder(2048);
            buf.Append("-virus-check=1");
            buf.Append(" -virus-heuristics=");
            buf.Append(m_set.AttScanHeuristic ? 1 : 0);

            buf.Append(" -greyware-check=");
            buf.Append( ((!m_set.GraywareScan) || (m_set.GraywareAction == Settings.InboundActionOnGrayware_Pass_Through)) ? 0 : 1);

            buf.Append(" -scan-archive=");
            buf.Append(m_set.ScanArch ? 1 : 0);
            if (m_set.ScanArch == true)
            {
                // A limit of zero or less means none is configured, so 255 is sent and
                // nested-archive suspicion is 0. A limit of 3 sends -max-nested-archive=3, and
                // suspicion then follows the configured action.
                bool skipNested = (m_set.ScanArchMaxNestedLevel > 0);
                int max = skipNested ? m_set.ScanArchMaxNestedLevel : 255;

                buf.Append(" -archive-lftr-exe=1");
                buf.Append(" -archive-lftr-ole=1");
                buf.Append(" -max-nested-archive=");
                buf.Append(max);
                buf.Append(" -suspect-nested-archive=");
                buf.Append((skipNested == false || m_set.ScanArchMaxNestedLevelAction == 0) ? 0 : 1);

                buf.Append(" -suspect-pwd-archive=");
                buf.Append(m_set.ScanArchPassProtectedAction == 0 ? 0 : 1);

                // The include and exclude keys are always written, as empty quoted strings when
                // unset.
                buf.Append(" -archive-included=\"");
                if (!String.IsNullOrEmpty(m_set.ScanArchIncluded))
                    buf.Append(m_set.ScanArchIncluded);

                buf.Append("\" -archive-excluded=\"");
                if (!String.IsNullOrEmpty(m_set.ScanArchExcluded))
                    buf.Append(m_set.ScanArchExcluded);
                buf.Append("\"");

                // The disallowed list is sent only when an action is configured and the list is
                // non-empty.
                if (m_set.ScanArchDisallowedFilesAction != 0
                    && !String.IsNullOrEmpty(m_set.ScanArchDisallowedFiles))
                {
                    buf.Append(" -archive-disallowed=\"");
                    buf.Append(m_set.ScanArchDisallowedFiles);
                    buf.Append("\"");
                }
            }

            String retVal = buf.ToString();
            FSTrace.Trace(FSTrace.SEVR_INFO, "ScanOptions : {0}", retVal);
            return retVal;
        }

        /// <summary>
        /// Read callback. It opens a read stream lazily on the first call, or when a write stream
        /// is current. Reads continue from the current stream position; pos is only checked for
        /// zero, which rewinds to the start and records the total length in Size. It returns 0 on
        /// success and a failure code when no stream is available or reading throws, with readed
        /// set to 0.
        /// </summary>
        public int ReadStream(ulong /*CRESULT*/ pos, byte[] buffer, ulong /*CRESULT*/ size, ref ulong /*CRESULT*/ readed)
        {
            try
            {
                readed = 0;
                
                if ((m_Stream == null) || (m_StreamType != FSStreamType.Read))
                {
                    m_Stream = getReadStream();
                }

                if (m_Stream == null)
                    return unchecked((int)0x80004005);

                if (0 == pos)
                {
                    m_Stream.Seek(0, SeekOrigin.Begin);

                    ulong MessageSize = (ulong)(m_Stream.Length);

                    Size = MessageSize.ToString();
                }

                // The number of bytes actually read can be smaller than size and is reported back
                // through readed.
                readed = (ulong)m_Stream.Read(buffer, 0, (int)size);
            }
            catch (Exception e)
            {
                readed = 0;
                FSTrace.Trace(FSTrace.SEVR_ERR, "ReadStream() Failed : {0}", e.Message);

                return unchecked((int)0x80004005);
            }

            return 0;
        }

        /// <summary>
        /// Called before the scanner writes replacement content. It drops any current stream and
        /// opens a write stream on the item, failing when none can be obtained.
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

                return unchecked((int)0x80004005);
            }

            if (m_Stream == null)
                return unchecked((int)0x80004005);

            return 0;
        }

        /// <summary>
        /// Writes at the current stream position and does not use pos. It needs a prior successful
        /// NewStream, or the stream type check fails. On success, written equals the requested
        /// size.
        /// </summary>
        public int WriteStream(ulong /*CRESULT*/  pos, byte[] buffer, ulong /*CRESULT*/ size, ref ulong /*CRESULT*/ written)
        {
            try
            {
                written = 0;

                if ((m_Stream == null) || (m_StreamType != FSStreamType.Write))
                {
                    return unchecked((int)0x80004005);
                }

                m_Stream.Write(buffer, 0, (int)size);
                written = size;
            }
            catch (Exception e)
            {
                written = 0;

                FSTrace.Trace(FSTrace.SEVR_ERR, "WriteStream() Failed : {0}", e.Message);

                return unchecked((int)0x80004005);
            }

            return 0;
        }

        /// <summary>
        /// Decides whether a detection is passed to the quarantine delegate. Content that was
        /// already disinfected or deleted is not quarantined. Grayware and infections use separate
        /// settings and exclusion lists, and the delegate is called only when it is set.
        /// </summary>
        public void Quarantine(FScipScanResultCode rc, String threat, String server)
        {
            SetServer(server);

            if (FSMessageItem.SRC_IS_MODIFIED(rc))
            {
                // Already disinfected
                return;
            }

            if (FScipScanResultCode.DETECTION_GRAYWARE == rc)
            {
                bool passThru = ((this.scanSettings.GraywareAction == Settings.InboundActionOnGrayware_Pass_Through));

                // The grayware name used for list matching is the threat text up to its first
                // space, so "Adware.X extra" gives "Adware.X". A null threat, a threat with no
                // space, or one that starts with a space is used whole.
                String name;
                int index;
                if (threat != null && (index = threat.IndexOf(" ")) > 0)
                {
                    name = threat.Remove(index).Trim();
                }
                else
                {
                    name = threat;
                }

                FSTrace.Trace(FSTrace.SEVR_INFO, "Greyware: {0}, passThru: {1}", name, passThru);
                // Excluded grayware is treated like pass-through: it is delivered unchanged and
                // never quarantined.
                if (MatchList.doesListMatch(scanSettings.GraywareExclude, name))
                {
                    FSTrace.Trace(FSTrace.SEVR_INFO, "This Greyware is in 'GraywareExclude' list");
                    passThru = true;
                }

                if (passThru)
                {
                    // Deliver as is.
                    return;
                }

                // Quarantine needs the grayware quarantine setting on and the name absent from its
                // exclusion list.
                bool quarantine = ((this.scanSettings.GraywareQuarantine)
                                && !(MatchList.doesListMatch(scanSettings.GraywareQuarantineExclude, name)));

                if ((quarantine == true) && (Props.QuarantDelegate != null))
                {
                    Props.QuarantDelegate(QTYPE.QUARANTINE_GRAYWARE, threat, quarantine);
                }

                return;

            }

            if (FSMessageItem.SRC_IS_INFECTED(rc))
            {
                FSTrace.Trace(FSTrace.SEVR_INFO, "Infection: {0}", threat);

                // For infections the full threat text is matched against the exclusion list,
                // unlike the shortened name used for grayware.
                bool quarantine = ((this.scanSettings.AttScanQuarantine)
                                && !(MatchList.doesListMatch(scanSettings.AttScanQuarantineExclude, threat)));

                if ((quarantine == true) && (Props.QuarantDelegate != null))
                {
                    Props.QuarantDelegate(QTYPE.QUARANTINE_INFECTED, threat, quarantine);
                }
            }
        }

        #endregion

        /// <summary>
        /// Runs a scan through dfsm_ScanContent2, which calls back into this object's SM_CONTEXT_IF
        /// methods, and returns the result code. The result fields are reset on every attempt, and
        /// the stream is closed after each attempt whether it succeeded or threw.
        /// </summary>
        internal FScipScanResultCode Scan( System.Threading.ManualResetEvent stopEvent )
        {
            FScipScanResultCode rc = 0;
            int dfsm_res = 0;
            String vName;

            do
            {
                try
                {
                    // reset
                    Threat = "";
                    Reason = "";
                    Action = "";
                    Infected = false;
                    // prepare the vars
                    rc = 0;
                    dfsm_res = 0;
                    vName = "";

                    dfsm_res = BraveLixLibWrap.dfsm_ScanContent2(this, stopEvent, ref rc, ref vName);

                    if (!String.IsNullOrEmpty(vName))
                        Threat = vName;
                }
                catch (Exception e)
                {
                    FSTrace.Trace(FSTrace.SEVR_ERR, "dfsm_ScanContent2() Failed : {0}", e.Message);
                    // An exception leaves rc at 0 and an error value in dfsm_res, so the loop ends
                    // and nothing is marked infected.
                    dfsm_res = unchecked((int)0x8000FFFF);
                    rc = 0;
                    Threat = "";
                }
                // force cleanup everything
                finally
                {
                    closeStream();
                }

                // Only DETECTION_VIRUS and DETECTION_DISINFECTABLE set Infected. Disinfected,
                // deleted, grayware and error results leave it false, and a clean result clears
                // any threat name.
                switch (rc)
                {
                    case FScipScanResultCode.DETECTION_CLEAN:
                        Threat = "";
                        break;

                    case FScipScanResultCode.DETECTION_VIRUS:
                    case FScipScanResultCode.DETECTION_DISINFECTABLE:  
                        Infected = true;
                        break;

                    case FScipScanResultCode.ERROR:
                    case FScipScanResultCode.DETECTION_GRAYWARE:
                    default:
                        break;
                }

                // On this result the scan is retried after a two-minute wait. If stopEvent is
                // signalled during the wait, the result is cleared to 0 and the loop exits without
                // retrying.
                if (dfsm_res == unchecked((int)0x80F00008))   // deadlock protection
                {
                    int pause = 2 * 60 * 1000;      // 2 min

                    FSTrace.Trace(FSTrace.SEVR_WARN, "object will be rescanned in {0} minutes", pause / 60000);

                    if (stopEvent.WaitOne(pause, false))
                    {
                        dfsm_res = 0;
                        rc = 0;
                        Threat = "";
                        break;
                    }
                }
            }
            while (dfsm_res == unchecked((int)0x80F00008));


            // Any non-zero result without a name gets the localized unknown label, so a detection
            // always comes with a threat text.
            if (rc != 0 && String.IsNullOrEmpty(Threat))
            {
                Threat = Localization.szUnknown;
            }

            return rc;
        }


        /// <summary>
        /// Resets the type before closing, so getStream never reuses a closed stream. Because
        /// m_Stream is set to null, repeated calls do nothing more.
        /// </summary>
        internal void closeStream()
        {
            m_StreamType = FSStreamType.Unknown;
            if(m_Stream != null)
            {
                m_Stream.Close();
                m_Stream = null;
            }
        }

        /// <summary>
        /// Recognises the item's file type once and caches the result. Later calls return the
        /// cached value, including null after a failure, without reading again. The read stream
        /// opened here stays open as the current stream.
        /// </summary>
        internal FileTypeRecognition.FileTypeInfo RecogniseByFTR()
        {
            if (ftrCalled == false)
            {
                FSTrace.Trace(FSTrace.SEVR_INFO, "RecogniseByFTR()");

                FileTypeRecognition.FileTypeInfo ret = null;
                try
                {
                    ret = RecogniseByFTR(this.getReadStream());
                }
                catch (Exception e)
                {
                    ftrFailed = true;
                    ret = null;
                    FSTrace.Trace(FSTrace.SEVR_WARN, "RecogniseByFTR() Failed : {0}", e.Message);
                }
                ftrResult = ret;
                ftrCalled = true;
            }
            return ftrResult;
        }


        /// <summary>
        /// Returns null when the recognition library is not initialised. It also discards a result
        /// with an empty Extension, so callers treat it the same as no recognition.
        /// </summary>
        internal static FileTypeRecognition.FileTypeInfo RecogniseByFTR(Stream stm)
        {
            FileTypeRecognition.FileTypeInfo result = null;

            FileTypeRecognition.Library ftr = Support.FTR;
            if (ftr == null)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "FTR is not initialized");
                return null;
            }
            result = ftr.Recognize(stm);
            // try to make sense out of FileTypeInfo (workaround for FTR-572)
            if (result != null && string.IsNullOrEmpty(result.Extension))
            {
                FSTrace.Trace(FSTrace.SEVR_WARN, "FileTypeInfo has empty Extension(s)");
                result = null;
            }

            return result;
        }
    };

    /// <summary>
    /// Scanner over a single MIME part. Streams come from the part's content, and Remove detaches
    /// the part through FSMessageScanner.removeThisMimePart.
    /// </summary>
    internal class FSMimeItemScanner : FSItemScanner
    {
        private MimePart m_part;

        public FSMimeItemScanner(MimePart part, String name, FSMsgProperties props, ScanSettings scanSettings, bool stopMessage)
            : base(name, props, scanSettings, stopMessage )
        {
            m_part = part;            
        }

        ~FSMimeItemScanner()
        {
            closeStream();
            m_part = null;
        }
        #region IDisposable Members

        public override void Dispose()
        {
            base.Dispose();
            m_part = null;

        }

        #endregion




        /// <summary>
        /// Reuses a matching seekable stream after rewinding it to the start. Otherwise it closes
        /// the old stream and opens a new read or write stream on the part. A failed
        /// TryGetContentReadStream or any exception gives null, and only a non-null stream becomes
        /// current with its type recorded.
        /// </summary>
        internal override Stream getStream(FSStreamType sType)
        {
            if ((m_Stream != null) && (sType == this.m_StreamType) && (m_Stream.CanSeek))
            {
                m_Stream.Seek(0, SeekOrigin.Begin);
                return m_Stream;
            }
      
            Stream ret = null;

            try
            {
                closeStream();

                if (sType == FSStreamType.Read)
                {
                    if (m_part != null)
                    {
                        if (!m_part.TryGetContentReadStream(out ret))
                        {
                            ret = null;
                        }
                    }
                }
                else if (sType == FSStreamType.Write)
                {
                    if (m_part != null)
                    {
                        // Writing with the part's existing transfer encoding keeps the new content
                        // encoded the same way as before.
                        ret = m_part.GetContentWriteStream(m_part.ContentTransferEncoding);
                    }
                }
            }
            catch (Exception e)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "getStream() Failed : {0}", e.Message);
                if (ret != null)
                {
                    ret.Close();
                    ret = null;
                }
            }

            if (ret != null)
            {
                m_Stream = ret;
                m_StreamType = sType;
                FSTrace.Trace(FSTrace.SEVR_INFO, "getStream({0}) CanSeek:{1}", sType, ret.CanSeek);
            }

            return ret;
        }

        /// <summary>
        /// Closes the stream before removing the part so no open stream is left on it. m_part is
        /// then cleared, so a second call returns immediately.
        /// </summary>
        internal override void Remove(bool bIsAttach)
        {
            closeStream();

            if (m_part == null)
                return;

            FSMessageScanner.removeThisMimePart(m_part, bIsAttach);
            m_part = null;
        }

    };

    /// <summary>
    /// Scanner over one entry of an AttachmentCollection, chosen by index at construction. A null
    /// collection or an out-of-range index leaves no attachment, so getStream returns null.
    /// </summary>
    internal class FSTnefItemScanner : FSItemScanner
    {
        AttachmentCollection m_attCollection;
        Attachment m_attachment; // not owned because attachment collection deletes

        public FSTnefItemScanner(AttachmentCollection attCollection, int attNo,
            String name, FSMsgProperties props, ScanSettings scanSettings, bool stopMessage)
            : base(name, props, scanSettings, stopMessage )
        {
            m_attachment = null;
            m_attCollection = attCollection;
            if (m_attCollection != null)
            {
                if (attNo >= 0 && attNo < m_attCollection.Count)
                {
                    m_attachment = m_attCollection[attNo];
                }
            }
        }

        ~FSTnefItemScanner()
        {
            closeStream();
            m_attachment = null;
            m_attCollection = null;
        }
        #region IDisposable Members

        public override void Dispose()
        {
            base.Dispose();
            m_attCollection = null;
            m_attachment = null;
        }

        #endregion

        /// <summary>
        /// Same reuse and open logic as the MIME scanner, but applied to the attachment; its write
        /// stream takes no encoding argument.
        /// </summary>
        internal override Stream getStream(FSStreamType sType)
        {
            if ((m_Stream != null) && (sType == this.m_StreamType) && (m_Stream.CanSeek))
            {
                m_Stream.Seek(0, SeekOrigin.Begin);
                return m_Stream;
            }

            Stream ret = null;

            try
            {
                closeStream();

                if (sType == FSStreamType.Read)
                {
                    if (m_attachment != null)
                    {
                        if (!m_attachment.TryGetContentReadStream(out ret))
                        {
                            ret = null;
                        }
                    }
                }
                else if (sType == FSStreamType.Write)
                {
                    if (m_attachment != null)
                    {
                        ret = m_attachment.GetContentWriteStream();
                    }
                }
            }
            catch (Exception e)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "getStream() Failed : {0}", e.Message);
                if (ret != null)
                {
                    ret.Close();
                    ret = null;
                }
            }
            if (ret != null)
            {
                m_Stream = ret;
                m_StreamType = sType;
                FSTrace.Trace(FSTrace.SEVR_INFO, "getStream({0}) CanSeek:{1}", sType, ret.CanSeek);
            }

            return ret;
        }

        /// <summary>
        /// Removes the attachment from its collection and clears the reference, so repeating the
        /// call has no effect.
        /// </summary>
        internal override void Remove(bool bIsAttach)
        {
            closeStream();

            if (m_attachment == null || m_attCollection == null)
                return;
            m_attCollection.Remove(m_attachment);
            m_attachment = null;
        }
    };
}
