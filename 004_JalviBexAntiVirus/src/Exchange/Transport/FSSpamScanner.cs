/*
 * Spam-checks Exchange transport mail and applies the verdict. FSSpamScanner is the per-message
 * context passed to BraveLixLibWrap.dfsm_ScanContent2: the library pulls the message's MIME
 * content through ReadStream and reads its settings through GetScanOptions and GetScanningParams.
 * FSSpamScannerResult sorts recipients into safe, blocked and other groups against the sender and
 * recipient lists. It takes the scan result through setSpamScanningResult, then FinalAction forks,
 * edits recipients and writes X-Spam headers. The caller is expected to build the result, call
 * shouldSpamCheckingRequestBeSent, scan only if it returns true, pass the outcome in, and call
 * FinalAction last.
 */
using System;
using System.IO;
using Microsoft.Exchange.Data;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using JalviBex.Scip.Client;
using JalviBex.AntiVirus.Utils;

namespace JalviBex.AntiVirus.Exchange.Transport {
    internal class FSSpamScanner : FSMessageItem, SM_CONTEXT_IF, IDisposable {
        /// <summary>
        /// The message being scanned; ReadStream opens its MIME content on demand through
        /// getReadStream.
        /// </summary>
        MailItem						m_message;
        /// <summary>
        /// The open MIME read stream, or null. It is reopened lazily by ReadStream and closed after
        /// every scan attempt in Scan.
        /// </summary>
        Stream							m_Stream;
        bool							m_SpamCheck = false;
        bool							m_ProactiveVirusCheck = false;
        ScanSettings					m_set;

		public ScanSettings scanSettings { get { return m_set; } }

        /// <summary>
        /// Closes any stream already open first, so each call hands out a fresh stream that starts
        /// at the beginning of the content.
        /// </summary>
        internal Stream getReadStream() {
            closeStream();
            if ( null == m_message )
                return null;
            return m_message.GetMimeReadStream();
        }

        public virtual void Dispose() {
            closeStream();
        }

        /// <summary>
        /// Constructor, FSSpamScanner
        /// </summary>
        public FSSpamScanner(MailItem msg, FSMsgProperties props, bool SpamCheck, bool ProactiveVirusCheck, ScanSettings scanSettings)
			: base (Localization.szMessage, props) {
            m_message = msg;
            m_Stream  = null;
			m_set = scanSettings;
			m_SpamCheck = SpamCheck;
			m_ProactiveVirusCheck = ProactiveVirusCheck;
        }

		/// <summary>
		/// The finalizer only drops references and closes the stream. Dispose does the same stream
		/// cleanup without waiting for collection.
		/// </summary>
		~FSSpamScanner() {
            closeStream();
            m_message = null;
			m_set = null;
        }

        public string GetName() {
            return this.Name;
        }

        public string GetSource() {
            return this.Props.Sender;
        }

        public string GetDestination() {
            return this.Props.Recipient;
        }

        /// <summary>
        /// The direction comes from m_set.mtype: inbound and outbound map directly, and every other
        /// value counts as internal. The request is always scan-only and never asks the library to
        /// quarantine.
        /// </summary>
        public FScipScanType GetScanningParams(ref FScipDirectionFlag puDirection, ref FScipQuarantine puQuarantine) {
            switch ((FSMessageType)m_set.mtype) {
                case FSMessageType.inboundMessage: puDirection = FScipDirectionFlag.Inbound; break;
                case FSMessageType.outboundMessage: puDirection = FScipDirectionFlag.Outbound; break;
                default: puDirection = FScipDirectionFlag.Internal; break;
            }
            puQuarantine = FScipQuarantine.DontQuarantine;
            return FScipScanType.ScanOnly;
        }

        public void SetServer(string server) {
            this.Props.Server = server;
        }

        /// <summary>
        /// Builds the command-line style option string for the library. For example, with spam
        /// check on, proactive check off, no quarantine id, mtype 1, heuristics on, threshold 5 and
        /// summary off, it yields "-virus-check=0 -vod=0 -spam-check=1 -ct-query-only=0
        /// -spam-heuristics=1 -spam-threshold=5 -report-spam-tests=0 -ct-refid=1".
        /// </summary>
        public string GetScanOptions() {
            string quarantineId = Support.getStrProperty(m_message, Support.m_MessageQuarantineId);
            System.Text.StringBuilder szScanOptions = new System.Text.StringBuilder(2048);
            szScanOptions.Append("-virus-check=0");
            szScanOptions.Append(" -vod=");
            szScanOptions.Append(m_ProactiveVirusCheck ? 1 : 0);
            szScanOptions.Append(" -spam-check=");
            szScanOptions.Append(m_SpamCheck ? 1 : 0);

			szScanOptions.Append(" -ct-query-only=");
			// A non-empty quarantine id on the message forces query-only to 1. Otherwise it is 0
			// only when mtype equals 1.
			if (!string.IsNullOrEmpty(quarantineId)) {
				szScanOptions.Append(1);
			}
			else {
				szScanOptions.Append((m_set.mtype == 1) ? 0 : 1);
			}

			// The threshold, heuristics and test-report options are sent only when spam checking
			// is requested.
			if (m_SpamCheck) {
				szScanOptions.Append(" -spam-heuristics=");
				szScanOptions.Append(m_set.HeuristicSpamAnaysis ? 1 : 0);
				szScanOptions.Append(" -spam-threshold=");
				szScanOptions.Append(m_set.SpamFilteringLevel);
				szScanOptions.Append(" -report-spam-tests=");
				szScanOptions.Append(m_set.addSpamXheaderSummary ? 1 : 0);
			}
            szScanOptions.Append(" -ct-refid=1");

            string szScanOptionsRes = szScanOptions.ToString();
            FSTrace.Trace(FSTrace.SEVR_INFO, "ScanOptions : {0}", szScanOptionsRes);
            return szScanOptionsRes;
        }

        /// <summary>
        /// Returns 0 on success and the COM failure HRESULT otherwise. A read of 0 bytes with a 0
        /// return marks the end of the content.
        /// </summary>
        public int ReadStream(UInt64 pos, byte[] buffer, UInt64 size, ref UInt64 readed) {
            try {
                readed = 0;
                if ( null == m_Stream )
                    m_Stream = getReadStream();
                if ( null == m_Stream )
                    return unchecked((int)0x80004005);
                // Only pos 0 seeks. Any other pos is ignored and reading continues from the
                // current stream position, so calls must be sequential. The first read also
                // records the total content length in Size.
                if ( pos == 0 ) {
                    m_Stream.Seek(0, SeekOrigin.Begin);

                    UInt64 fileSize = (UInt64)m_Stream.Length;
                    Size = fileSize.ToString();
                }
                // size is cast to int, so a request larger than int.MaxValue would not be passed
                // through as-is.
                readed = (UInt64)m_Stream.Read(buffer, 0, (int)size);
            }
            catch ( Exception ex ) {
                readed = 0;
                FSTrace.Trace(FSTrace.SEVR_ERR, "ReadStream() Failed : {0}", ex.Message);
                return unchecked((int)0x80004005);
            }

            return 0;
        }

        /// <summary>
        /// Rewriting content is not supported through this context: NewStream and WriteStream
        /// always report failure, and NewStream also drops the read stream.
        /// </summary>
        public int NewStream() {
            closeStream();
            return unchecked((int)0x80004005);
        }

        public int WriteStream(UInt64 pos, byte[] buffer, UInt64 size, ref UInt64 written) {
            return unchecked((int)0x80004005);
        }

        /// <summary>
        /// Nothing is quarantined here. Only the server name reported by the library is kept in
        /// Props.
        /// </summary>
        public void Quarantine(FScipScanResultCode rc, string threat, string server) {
			SetServer( server );
		}

		/// <summary>
		/// Runs the library scan and returns its result code. Threat, Reason, Action and Infected
		/// are reset before every attempt, so a retry never carries values over from an earlier
		/// one.
		/// </summary>
		internal FScipScanResultCode Scan(System.Threading.ManualResetEvent stopEvent) {
			int ret;
			FScipScanResultCode _rc = 0;
			do {
				try {
					this.Threat = "";
					this.Reason = "";
					this.Action = "";
					this.Infected = false;
					_rc = 0;
					ret = 0;
					string m_threat = "";
					// The library drives this object's callbacks during the call. ret is the
					// HRESULT and _rc is the scan verdict.
					ret = BraveLixLibWrap.dfsm_ScanContent2(this, stopEvent, ref _rc, ref m_threat);

					if (!string.IsNullOrEmpty(m_threat))
						this.Threat = m_threat;
				}
				catch (Exception ex) {
					FSTrace.Trace(FSTrace.SEVR_ERR, "dfsm_ScanContent2() Failed : {0}", ex.Message );
					// A managed exception is turned into a failure result with no verdict, so the
					// loop below ends instead of retrying.
					ret = unchecked((int)0x8000FFFF); // E_UNEXPECTED
					_rc = 0;
					this.Threat = "";
				}
				finally {
					// The stream is closed after every attempt so that the next attempt's first
					// ReadStream reopens the content from the start.
					this.closeStream();
				}

				switch (_rc) {
					case FScipScanResultCode.FSCIP_RC_INFECTED: { // virusCode = 1
							this.Infected = true;
							break;
						}
				}

				// When the product needs an update, the loop waits two minutes and then scans
				// again. If stopEvent is signalled during the wait, the result is cleared so the
				// loop ends and the message is returned with verdict 0.
				if (ret == unchecked((int)0x80F00008))  //AV_PRODUCT_UPDATE_REQUIRED (wait cycle)
				{
					int msWait = 2 * 60 * 1000; //2 minutes
					FSTrace.Trace(FSTrace.SEVR_ERR, "object will be rescanned in {0} minutes", msWait / 60000);
					if (stopEvent.WaitOne(msWait, false))
					{
						ret = 0;
						_rc = 0;
						this.Threat = "";
					}
				}
			} while (ret == unchecked((int)0x80F00008)); //AV_PRODUCT_UPDATE_REQUIRED (wait cycle)

			// A non-zero verdict always gets a threat name. Localization.szUnknown is used when
			// the library supplied none.
			if (_rc != 0 && string.IsNullOrEmpty(this.Threat))
				this.Threat = Localization.szUnknown;

			return _rc;
        }

        internal void closeStream() {
            if ( null != m_Stream ) {
                m_Stream.Close();
                m_Stream = null;
            }
        }
    }
//-------------------------------------------------------------------------------------------

	internal class FSSpamScannerResult {

        /// <summary>
        /// Holds the spam verdict and recipient routing for one message. It is built before the
        /// spam scan and used after it.
        /// </summary>
        MailItem						m_message;
		FSMsgProperties					m_props;
		ScanSettings					m_set;

		/// <summary>
		/// The sender's list status. SAFE stops the constructor early and leaves all three
		/// recipient collections null.
		/// </summary>
		SPAM_STATUS						Sender_Status;

		/// <summary>
		/// The recipient groups start as null and are created only on first add. Use the *Count
		/// properties, which treat null as 0.
		/// </summary>
		System.Collections.ObjectModel.Collection<EnvelopeRecipient> WhiteRcpt;
		System.Collections.ObjectModel.Collection<EnvelopeRecipient> BlackRcpt;
		/// <summary>
		/// The action for blocked recipients. It is computed as if the message scored
		/// BlackRcpt_spamLevel.
		/// </summary>
		SPAM_ACTION						BlackRcpt_Action;
		System.Collections.ObjectModel.Collection<EnvelopeRecipient>	OtherRcpt;
		SPAM_ACTION						OtherRcpt_Action;
		const int						BlackRcpt_spamLevel = 9; // SCL
		/// <summary>
		/// -1 means no scan result has been stored yet. FinalAction skips the scan-based step while
		/// it stays -1.
		/// </summary>
		int								SpamLevel = -1;

		bool							isOtherSpamDetected = false;

		string							SpamDB = null;
		string							SpamTests = null;
		string							CtRefId = null;
		string							Summary = null;

		/// <summary>
		/// Subject as it was at construction, with "" if reading it threw. It is the base for the
		/// prefix and what gets restored if the prefix was added earlier.
		/// </summary>
		string							OriginalSubject = null;
		bool							OriginalSubjectModified = false;

		const string					sBlockedSender = "Blocked Sender";
		const string					sBlockedRecipient = "Blocked Recipient";
		const string					sSafeSender = "Safe Sender";
		const string					sSafeRecipient = "Safe/White Recipient";

		int WhiteRcptCount { get { return (null != WhiteRcpt) ? WhiteRcpt.Count : 0; } }
		internal int BlackRcptCount { get { return (null != BlackRcpt) ? BlackRcpt.Count : 0; } }
		internal int OtherRcptCount { get { return (null != OtherRcpt) ? OtherRcpt.Count : 0; } }

		/// <summary>
		/// Sorts each envelope recipient into safe, blocked or other. A recipient on the
		/// safe-recipient list stays safe even when the sender is blocked. Otherwise a blocked
		/// sender or a blocked recipient makes it blocked. Failing that, the recipient's address
		/// book entry can mark it safe if that entry lists the sender as a safe sender.
		/// </summary>
		public FSSpamScannerResult(MailItem mailItem, ScanSettings scanSettings, FSMsgProperties messageProps) {
            m_message = mailItem;
			m_set = scanSettings;
			m_props = messageProps;

			SpamLevel = -1;
			isOtherSpamDetected = false;

			try {
				OriginalSubject = mailItem.Message.Subject;
			}
			catch (Exception) {
				OriginalSubject = "";
			}

			RoutingAddress from_rAddr = mailItem.FromAddress;

			Sender_Status = getSenderBwlStatus(from_rAddr, m_set);
			if (Sender_Status == SPAM_STATUS.SAFE) {
				FSTrace.Trace(FSTrace.SEVR_INFO, "Sender is in SafeSenders list");
				return;
			}

			BlackRcpt_Action = getSpamAction(BlackRcpt_spamLevel, m_set);

			System.Collections.ObjectModel.ReadOnlyCollection<AddressBookEntry> abEntries = null;
			// Address book entries are looked up only for a valid sender address and when the SMTP
			// server exposes an address book. Otherwise the safe-sender check per recipient is
			// skipped.
			if (from_rAddr.IsValid && (null != m_props.SMTPServer) && (null != m_props.SMTPServer.AddressBook))
				abEntries = m_props.SMTPServer.AddressBook.Find(mailItem.Recipients);

			int n = 0;
			foreach (EnvelopeRecipient er in mailItem.Recipients) {
				// check recipient status
				RoutingAddress recipient = er.Address;

				SPAM_STATUS Recipient_Status = getRecipientBwlStatus(recipient, m_set);
				if (Recipient_Status != SPAM_STATUS.SAFE) {
					if ((Recipient_Status == SPAM_STATUS.BLOCKED) || (Sender_Status == SPAM_STATUS.BLOCKED))
						Recipient_Status = SPAM_STATUS.BLOCKED;
					else if (null != abEntries) {
						// n counts the loop's recipients, so the entry at position n is read for
						// the recipient at position n of mailItem.Recipients.
						AddressBookEntry ab = abEntries[n];
						if ((null != ab) && ab.IsSafeSender(from_rAddr)) {
							Recipient_Status = SPAM_STATUS.SAFE;
						}
					}
				}

				switch (Recipient_Status) {
					case SPAM_STATUS.SAFE: {
							if (null == WhiteRcpt)
								WhiteRcpt = new System.Collections.ObjectModel.Collection<EnvelopeRecipient>();
							WhiteRcpt.Add(er);
							break;
						}
					case SPAM_STATUS.BLOCKED: {
							if (null == BlackRcpt)
								BlackRcpt = new System.Collections.ObjectModel.Collection<EnvelopeRecipient>();
							BlackRcpt.Add(er);
							break;
						}
					default: {
							if (null == OtherRcpt)
								OtherRcpt = new System.Collections.ObjectModel.Collection<EnvelopeRecipient>();
							OtherRcpt.Add(er);
							break;
						}
				}
				n++;
			}

			FSTrace.Trace(FSTrace.SEVR_INFO, "white_rcpts:{0}, black_rcpts:{1}, other_rcpts:{2}",
							WhiteRcptCount, BlackRcptCount, OtherRcptCount);
		}

		/// <summary>
		/// Only 'other' recipients need a scan verdict. Safe and blocked recipients are already
		/// decided by the lists.
		/// </summary>
		public bool shouldSpamCheckingRequestBeSent() {
			return (OtherRcptCount > 0);
		}

		/// <summary>
		/// Quarantine is requested only for spam, and only if a group that is present has
		/// QUARANTINE as its action.
		/// </summary>
		public bool shouldMessageBeSentIntoQuarantine() {
			if (!isSpam)
				return false;

			if ((0 < OtherRcptCount) && (SPAM_ACTION.QUARANTINE == OtherRcpt_Action))
				return true;

			if ((0 < BlackRcptCount) && (SPAM_ACTION.QUARANTINE == BlackRcpt_Action))
				return true;

			return false;
		}

		/// <summary>
		/// Stores the scan output. Nothing else happens when spam filtering is off. For example,
		/// level 6 with threshold 5 and two other recipients sets isOtherSpamDetected; a negative
		/// level never does.
		/// </summary>
		public void setSpamScanningResult(int spamLevel, string spamDB, string spamTests, string ctRefId) {
			SpamLevel = spamLevel;
			SpamDB = spamDB;
			SpamTests = spamTests;
			CtRefId = ctRefId;

			if (!m_set.SpamFiltering)
				return;

			isOtherSpamDetected = (0 < OtherRcptCount)
					&& (0 <= spamLevel)
					&& (spamLevel >= m_set.SpamFilteringLevel);

			// The summary has the form "hits=6 required=5". It is followed by ct-refid and
			// database-version in brackets and then tests, each added only when non-empty. It is
			// later written to the X-Spam-Status header.
			if (0 < OtherRcptCount) {
				System.Text.StringBuilder summ = new System.Text.StringBuilder(2048);
				summ.Append("hits=");
				summ.Append(spamLevel);
				summ.Append(" required=");
				summ.Append(m_set.SpamFilteringLevel);

				if (!string.IsNullOrEmpty(ctRefId)) {
					summ.Append(", ct-refid=");
					summ.Append('[');
					summ.Append(ctRefId);
					summ.Append(']');
				}
				if (!string.IsNullOrEmpty(spamDB)) {
					summ.Append(", database-version=");
					summ.Append('[');
					summ.Append(spamDB);
					summ.Append(']');
				}
				if (!string.IsNullOrEmpty(spamTests)) {
					summ.Append(", tests=");
					summ.Append(spamTests);
				}
				Summary = summ.ToString();

				OtherRcpt_Action = getSpamAction(spamLevel, m_set);
				// When blocked recipients exist, a spam report for the others is made only if
				// their action is QUARANTINE and the blocked-recipient action is not. The blocked
				// group is always reported below.
				if (isOtherSpamDetected) {
					if ((0 == BlackRcptCount)
							|| ((0 < BlackRcptCount) && (SPAM_ACTION.QUARANTINE == OtherRcpt_Action)
							&& (SPAM_ACTION.QUARANTINE != BlackRcpt_Action))) {
						string q_object = "Spam, " + Summary;
						if (null != m_props.QuarantDelegate)
							m_props.QuarantDelegate(QTYPE.QUARANTINE_SPAM, q_object, ((SPAM_ACTION.QUARANTINE == OtherRcpt_Action) ? true : false));
					}
				}
			}

			// The report names "Blocked Sender" when the sender is blocked and "Blocked Recipient"
			// otherwise. The flag passed tells whether the blocked action is QUARANTINE.
			if (0 < BlackRcptCount) {
				string q_object = (SPAM_STATUS.BLOCKED == Sender_Status) ? sBlockedSender : sBlockedRecipient;
				if (null != m_props.QuarantDelegate)
					m_props.QuarantDelegate(QTYPE.QUARANTINE_SPAM, q_object, ((SPAM_ACTION.QUARANTINE == BlackRcpt_Action) ? true : false));
			}
        }

		/// <summary>
		/// Spam when filtering is on, the sender is not safe, and either some recipient is blocked
		/// or the scan exceeded the threshold for the other recipients.
		/// </summary>
		public bool isSpam { get {
			if (!m_set.SpamFiltering)
				return false;

			if (SPAM_STATUS.SAFE == Sender_Status)
				return false;

			if (0 < BlackRcptCount)
				return true;

			return isOtherSpamDetected;
		} }

		/// <summary>
		/// Applies the verdict in three steps. The message is first marked pass-through. Safe
		/// recipients are then split off by forking away the blocked and other recipients. Blocked
		/// recipients come next, and then the scan-based action for the other recipients. A Delete
		/// or Forward returned earlier skips the later steps.
		/// </summary>
		public RalmeBexAction FinalAction(ref string ForwardAddress) {
			if (!m_set.SpamFiltering)
				return RalmeBexAction.None;

			Support.setIntProperty(m_message, Support.m_MessagePassThrough, 1);

            // A safe sender always lands here, because the constructor then left every group
            // empty, so the message gets non-spam headers and None is returned.
            if ((Sender_Status == SPAM_STATUS.SAFE) || (0 < WhiteRcptCount) || (0 == (BlackRcptCount + OtherRcptCount))) {
				string status = (SPAM_STATUS.SAFE == Sender_Status) ? sSafeSender : sSafeRecipient;
                setXSpamHeaderFields(false/*is spam*/, 0, status);

                if (0 == (BlackRcptCount + OtherRcptCount)) {
                    // all recipients are safe
                    FSTrace.Trace(FSTrace.SEVR_INFO, "all recipients are 'white'");
                    return RalmeBexAction.None;
                }
                // The trace counts released safe recipients as the drop in
                // m_message.Recipients.Count across the fork.
                int i = m_message.Recipients.Count;

				// message forking
				System.Collections.Generic.List<EnvelopeRecipient> rcptForked = new System.Collections.Generic.List<EnvelopeRecipient>();
				if (null != BlackRcpt)
					rcptForked.AddRange(BlackRcpt);
				if (null != OtherRcpt)
					rcptForked.AddRange(OtherRcpt);
				((QueuedMessageEventSource)m_props.EventSource).Fork(rcptForked);

				int j = m_message.Recipients.Count;
                FSTrace.Trace(FSTrace.SEVR_INFO, "{0} 'white' recipients released, {1} recipients remained", i - j, j);
            }

            if (0 < BlackRcptCount) {
                bool remove  = (SPAM_ACTION.STOP == BlackRcpt_Action) || (SPAM_ACTION.QUARANTINE == BlackRcpt_Action);
				// Forward is used only when the forward address is set and valid and recipients
				// can still be added. If it is not, a FORWARD action for blocked recipients
				// behaves like pass-through.
				bool forward = (SPAM_ACTION.FORWARD == BlackRcpt_Action) && (!string.IsNullOrEmpty(m_set.forwardSpamTo) && RoutingAddress.IsValidAddress(m_set.forwardSpamTo));
				if (forward && !m_message.Recipients.CanAdd)
					forward = false;

				FSTrace.Trace(FSTrace.SEVR_INFO, "{0} 'black' recipients processing, bRemove:{1}, bForward:{2} (action:{3})",
                    BlackRcptCount, remove, forward, BlackRcpt_Action);

                if (!remove) {
					string status = (SPAM_STATUS.BLOCKED == Sender_Status) ? sBlockedSender : sBlockedRecipient;
                    // Spam headers are written only when blocked recipients stay on the message.
                    // Removed recipients need none.
                    setXSpamHeaderFields(true/*is spam*/, BlackRcpt_spamLevel, status);
                }

                if (0 == OtherRcptCount) {
                    // there are no other recipients after black-list handling
                    FSTrace.Trace(FSTrace.SEVR_INFO, "There are no 'other' recipients");

					if (remove)
						return RalmeBexAction.Delete;
					else
					if (forward) {
						ForwardAddress = m_set.forwardSpamTo;
						return RalmeBexAction.Forward;
					} else
                        return RalmeBexAction.None;
                }

                int j = m_message.Recipients.Count;
				// Blocked recipients are removed with default DSN reports before the forward
				// address is added. Without removal or forwarding they are forked away from the
				// other recipients, so each group is handled on its own copy.
				if (remove || forward) {
					foreach (EnvelopeRecipient er in BlackRcpt) {
						er.RequestedReports = DsnTypeRequested.Default;
						m_message.Recipients.Remove(er);
					}
				}

				if (forward)
					m_message.Recipients.Add(new RoutingAddress(m_set.forwardSpamTo));

				if (!remove) {
					// message forking
					((QueuedMessageEventSource)m_props.EventSource).Fork(OtherRcpt);
				}

				int l = m_message.Recipients.Count;
				FSTrace.Trace(FSTrace.SEVR_INFO, "{0} 'black' recipients processed, {1} recipients remained", j - l, l);
			}

			// This step runs only after a stored scan result with a summary, so it never runs when
			// filtering was off during setSpamScanningResult.
			if ((-1 < SpamLevel) && !string.IsNullOrEmpty(Summary)) {
				bool remove  = (SPAM_ACTION.STOP == OtherRcpt_Action) || (SPAM_ACTION.QUARANTINE == OtherRcpt_Action);
				bool forward = (SPAM_ACTION.FORWARD == OtherRcpt_Action) && (!string.IsNullOrEmpty(m_set.forwardSpamTo) && RoutingAddress.IsValidAddress(m_set.forwardSpamTo));

				FSTrace.Trace(FSTrace.SEVR_INFO, "{0} 'other' recipients processing, bRemove:{1}, bForward:{2}, (scl:{3}, action:{4})",
					OtherRcptCount, remove, forward, SpamLevel, OtherRcpt_Action);

				if (remove)
					return RalmeBexAction.Delete;

				setXSpamHeaderFields(isOtherSpamDetected, SpamLevel, Summary);

				if (forward) {
					ForwardAddress = m_set.forwardSpamTo;
					return RalmeBexAction.Forward;
				}
			}

			return RalmeBexAction.None;
        }

		/// <summary>
		/// Writes the SCL header always, and X-Spam-Flag and X-Spam-Status when enabled. Any
		/// exception is swallowed, so header failures never block delivery.
		/// </summary>
		private void setXSpamHeaderFields(bool bSpam, int spamLevel, string summary) {
			try {
				bool isXspamSummary = m_set.addSpamXheaderSummary;
				bool isXspamFlag = m_set.addSpamXheaderFlag;
				bool isModSubject = !string.IsNullOrEmpty(m_set.modifySpamSubject);

				Microsoft.Exchange.Data.Mime.HeaderList hList = m_message.Message.RootPart.Headers;

				FSMessageScanner.setTextHeader(hList, "X-MS-Exchange-Organization-SCL", spamLevel.ToString());

				if (isXspamFlag)
					FSMessageScanner.setTextHeader(hList, "X-Spam-Flag", (bSpam ? "YES" : "NO"));
				if (isXspamSummary) {
					string status = (bSpam ? "YES, " : "NO, ") + summary;
					FSMessageScanner.setTextHeader(hList, "X-Spam-Status", status);
				}

				// set Subject header field value
				if (bSpam && isModSubject) {
					bool isNew = true;
					string subject = m_set.modifySpamSubject;
					if (!string.IsNullOrEmpty(OriginalSubject)) {
						if (OriginalSubject.StartsWith(subject))
							isNew = false;
						subject += OriginalSubject;
					}

					if (isNew) {
						OriginalSubjectModified = true;
						m_message.Message.Subject = subject;
					}
				} else if (OriginalSubjectModified) {
					m_message.Message.Subject = OriginalSubject;
				}
			}
			catch (Exception) {
			}
		}

		/// <summary>
		/// Below the threshold the action is always PASS_THROUGH. At or above it, the configured
		/// action for the nearest level at or below spamLevel is used. For example, level 7 with
		/// entries for 4 and 8 picks the entry for 4, and an entry of 2 gives QUARANTINE. Unknown
		/// values fall back to PASS_THROUGH.
		/// </summary>
		private static SPAM_ACTION getSpamAction(int spamLevel, ScanSettings scanSettings) {
			if ((null == scanSettings) || !scanSettings.SpamFiltering)
				return SPAM_ACTION.PASS_THROUGH;

			bool isSpam = (spamLevel >= scanSettings.SpamFilteringLevel);
			if (!isSpam)
				return SPAM_ACTION.PASS_THROUGH;

			if (null != scanSettings.spamActions) {
				int action = 1/*SPAM_ACTION.PASS_THROUGH*/;
				for (int scl = spamLevel; 0 <= scl; scl--) {
					if (scanSettings.spamActions.ContainsKey(scl)) {
						action = scanSettings.spamActions[scl];
						break;
					}
				}

				switch (action) {
					case 2/*SPAM_ACTION.QUARANTINE*/:
						return SPAM_ACTION.QUARANTINE;
					case 3/*SPAM_ACTION.FORWARD*/:
						return SPAM_ACTION.FORWARD;
					case 4/*SPAM_ACTION.STOP*/:
						return SPAM_ACTION.STOP;
				}
			}

			return SPAM_ACTION.PASS_THROUGH;
		}

		/// <summary>
		/// The safe list is checked first, so a sender matching both lists counts as safe. An empty
		/// address is UNSET.
		/// </summary>
		private static SPAM_STATUS getSenderBwlStatus(RoutingAddress sender, ScanSettings scanSettings) {
			string sender_s = sender.ToString();
			if (string.IsNullOrEmpty(sender_s))
				return SPAM_STATUS.UNSET;

			if ((null != scanSettings.safeSenders) && scanSettings.safeSenders.Match(sender_s, false))
				return SPAM_STATUS.SAFE;

			if ((null != scanSettings.blockedSenders) && scanSettings.blockedSenders.Match(sender_s, false))
				return SPAM_STATUS.BLOCKED;

			return SPAM_STATUS.UNSET;
		}

		/// <summary>
		/// The same order as for senders applies: the safe-recipient list wins over the
		/// blocked-recipient list.
		/// </summary>
		private static SPAM_STATUS getRecipientBwlStatus(RoutingAddress recipient, ScanSettings scanSettings) {
			string recipient_s = recipient.ToString();
			if (string.IsNullOrEmpty(recipient_s))
				return SPAM_STATUS.UNSET;

			if ((null != scanSettings.safeRecipients) && scanSettings.safeRecipients.Match(recipient_s, false))
				return SPAM_STATUS.SAFE;

			if ((null != scanSettings.blockedRecipients) && scanSettings.blockedRecipients.Match(recipient_s, false))
				return SPAM_STATUS.BLOCKED;

			return SPAM_STATUS.UNSET;
		}
	}
}
