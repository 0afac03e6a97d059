/*
 * Scans one submitted Exchange transport message and returns the action to take on it: none,
 * defer, delete or forward. The constructor records sender, recipients and quarantine state.
 * Scan() then runs keyword content filtering, walks the TNEF attachments or the MIME tree, with
 * embedded messages and attached .eml files handled recursively, and runs the spam and virus-risk
 * check. Every finding goes through quarantineMessage, which keeps only the weightiest reason and
 * may store the message in quarantine. Afterwards Scan() settles quarantine reprocessing, may add
 * a disclaimer, and createWarnings sends or embeds warning texts built from the collected results.
 * Shared flags such as m_messageShouldBeStopped and m_messageShouldBeDeffered carry decisions
 * across these steps.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Text;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.ContentTypes.Tnef;
using Microsoft.Exchange.Data.TextConverters;
using Microsoft.Exchange.Data;

using JalviBex.AntiVirus.Utils;
using JalviBex.Scip.Client;

namespace JalviBex.AntiVirus.Exchange.Transport
{
	//-------------------------------------------------------------------------
	internal class FSMessageScanner
	{
		/// <summary>
		/// The mail item under scan; Scan() returns None at once if it is null.
		/// </summary>
		MailItem				m_message = null;
		ScanSettings			m_set = null;	//reference!
		/// <summary>
		/// Sender, recipient summary, subject and event source, shared with the item scanners and
		/// the spam scanner.
		/// </summary>
		FSMsgProperties			m_props = null;
		/// <summary>
		/// Passed to every scanner's Scan call and required to be non-null before Scan() does any
		/// work.
		/// </summary>
		ManualResetEvent		m_stopEvent = null;
		/// <summary>
		/// Per-message flags (banned, infected, suspicious, spam and so on) that drive the warning
		/// choice in createWarnings and are reported to the statistics at the end of Scan().
		/// </summary>
		FSMsgStatistics			m_stats = null;
		/// <summary>
		/// Collects one entry per finding; its counts decide which warning texts createWarnings
		/// uses.
		/// </summary>
		FScanResults			m_results = null;
		/// <summary>
		/// Once set it is only ever OR-ed in, except in createWarnings, which clears it after the
		/// message has been rewritten as a warning so that Scan() no longer deletes it.
		/// </summary>
		Boolean					m_messageShouldBeStopped = false;
		/// <summary>
		/// Set only when storing to quarantine fails; from then on the traversals stop early,
		/// results and alerts are skipped and Scan() returns Defer.
		/// </summary>
		Boolean					m_messageShouldBeDeffered = false;
		/// <summary>
		/// Latch so the nesting-limit handling in isMaxNestedLevelExeeded acts only on the first
		/// part that exceeds the limit.
		/// </summary>
		Boolean					m_nestedMsgLevelExceeded = false;
		/// <summary>
		/// NONE, QUARANTINED after a successful store, or QUARANTINE_REPROCESSING when the item
		/// already carried a quarantine id on arrival.
		/// </summary>
		QuarantineStatus		m_messageQuarantined = QuarantineStatus.NONE;
		String					m_messageQid = Localization.szNotAvailable;
		/// <summary>
		/// Text size shown in results, first the MIME stream length, then replaced by the size
		/// actually written when the message is quarantined.
		/// </summary>
		String					m_messageSize = null;
		/// <summary>
		/// Heaviest reason seen so far, ranked by QREASONS.WeightsTable in UpdateMailReason.
		/// </summary>
		QTYPE					m_messageReason = QTYPE.QUARANTINE_UNKNOWN;
		String					m_messageReasonDetails = Localization.szNotAvailable;
		Boolean					m_messageShouldBeForwarded = false;
		String					m_forwardAddress = null;

		/// <summary>
		/// Threat texts from the archive scanner that scanContent compares case-insensitively to
		/// pick the archive action setting.
		/// </summary>
		static String			m_sPassArch = "Password protected archive";
		static String			m_sNestArch = "Exceeded maximum nesting level";
		/// <summary>
		/// The disallowed-file case needs a threat that starts with the first word, ignoring case,
		/// and also contains the second word, matching case.
		/// </summary>
		static String			m_sDisallowedFileInsideArch1 = "Disallowed";
		static String			m_sDisallowedFileInsideArch2 = "inside";

		/// <summary>
		/// IsThereDisclaimer looks for this word in the header named below; LetDisclaimerExist
		/// writes it there after a disclaimer is added.
		/// </summary>
		static String			DISCLAIMER_IDENTIFYING_KEYWORD = "disclaimer";
		static String			DISCLAIMER_ID = "x-disclaimer";

		//none of "content" headers and their derivatives should be included here
		static readonly Collection<HeaderId> g_inclHeaderIds = new Collection<HeaderId>(new HeaderId[] {
			HeaderId.To,		HeaderId.Cc,		HeaderId.Bcc,		(HeaderId)26,
			HeaderId.Date,		(HeaderId)38,		HeaderId.MessageId,	HeaderId.Subject,
			(HeaderId)42,		(HeaderId)43,
		});
		/// <summary>
		/// Headers left out of a warning sent back to the sender, so the original addressees and
		/// subject are not copied into it.
		/// </summary>
		static readonly Collection<HeaderId> g_exclSenderHeaderIds = new Collection<HeaderId>(new HeaderId[] {
			HeaderId.To,		HeaderId.Cc,		HeaderId.Bcc,		(HeaderId)26,
			HeaderId.Subject,	(HeaderId)43,
		});

		//-------------------------------------------------------------------------
		public String		ForwardAddress
		{
			// Filled only when the spam result's FinalAction chooses forwarding and writes the
			// address back through its ref parameter.
			get { return m_forwardAddress; }
		}

		//-------------------------------------------------------------------------
		public FSMessageScanner(SmtpServer server, SubmittedMessageEventSource source, MailItem message, ScanSettings scanSettings, ManualResetEvent stopEvent)
		{
			m_message = message;
			m_set = scanSettings;
			m_stopEvent = stopEvent;
			m_results = new FScanResults();
			m_messageShouldBeStopped = false;
			m_messageShouldBeDeffered = false;
			m_messageShouldBeForwarded = false;
			m_nestedMsgLevelExceeded = false;
			m_messageQuarantined = QuarantineStatus.NONE;
			m_messageQid = Localization.szNotAvailable;
			// MimeStreamLength is in bytes, so a 2,048-byte message shows as "2048".
			m_messageSize = message.MimeStreamLength.ToString();
			m_messageReason = QTYPE.QUARANTINE_UNKNOWN;
			m_messageReasonDetails = Localization.szNotAvailable;

			// A quarantine id on the incoming item means it is being released from quarantine and
			// rescanned; quarantineMessage then only updates the reason instead of storing the
			// message again.
			String qid = Support.getStrProperty(m_message, Support.m_MessageQuarantineId);
			if(!string.IsNullOrEmpty(qid))
			{
				m_messageQid = qid;
				m_messageQuarantined = QuarantineStatus.QUARANTINE_REPROCESSING;
			}

			m_props = new FSMsgProperties();
			// Item scanners call back into quarantineMessage through this delegate, so their
			// findings share this object's quarantine state.
			m_props.QuarantDelegate = new FSMsgQuarantDelegate(this.quarantineMessage);
			m_props.EventSource = source;
			m_props.SMTPServer = server;
			// Read before any scanning, so a message that already carries the disclaimer marker is
			// not given a second one at the end of Scan().
			m_props.IsDisclaimerExist = IsThereDisclaimer(m_message);
			// AddDisclaimer edits the TNEF body only when this correlator header exists and the
			// message has a TNEF part.
			m_props.xMsTnefCorrelator = GetTnefCorrelator(m_message);
			FSTrace.Trace(FSTrace.SEVR_INFO, "xMsTnefCorrelator: Length:{0}, {1}\n",
				m_props.xMsTnefCorrelator != null ? m_props.xMsTnefCorrelator.Length : 0,
				m_props.xMsTnefCorrelator != null ? m_props.xMsTnefCorrelator : "");

			m_stats = new FSMsgStatistics();
			m_stats.IsSenderInternal = isSenderInternal(message, server);
			FSTrace.Trace(FSTrace.SEVR_INFO, "Sender type : {0}", m_stats.IsSenderInternal? "internal": "external");

			//! RoutingAddresses (implicit operator) because of .net 2.0/3.5 differences
			RoutingAddress a = m_message.FromAddress;
			String pValue = a.ToString();
			if(!String.IsNullOrEmpty(pValue))
				m_props.Sender = pValue;

			// Builds a short recipient summary for traces, alerts and warnings.
			StringBuilder sb = new StringBuilder(512);
			int rlimit = 0;
			foreach(EnvelopeRecipient r in m_message.Recipients)
			{
				if(sb.Length > 0)
					sb.Append("; ");
				sb.Append(r.Address.ToString());
				// Caps the summary at five addresses: with seven recipients the fifth address is
				// followed by "; ..." and the loop stops, while with exactly five all are listed
				// and no ellipsis is added.
				if(++rlimit >= 5 && m_message.Recipients.Count > 5)
				{
					sb.Append("; ...");
					break;
				}
			}
			pValue = sb.ToString();
			if(!String.IsNullOrEmpty(pValue))
				m_props.Recipient = pValue;

			try
			{
				// A failure here is only traced; QuarantineMail calls InitQuarantineManager again
				// before each store.
				QuarantineManager.InitQuarantineManager();
			}
			catch(Exception e)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR, "Couldn't create QuarantineManager class instance: {0}", e.Message);
			}
		}

		//-------------------------------------------------------------------------
		public RalmeBexAction Scan()
		{
			FSSpamScannerResult spamResult = null;

			try
			{
				// These checks return None before any state changes, so no results, warnings or
				// quarantine updates happen.
				if(m_message == null || m_set == null || m_stopEvent == null)
					return RalmeBexAction.None;

				// Without the scanning library initialized the message passes untouched.
				if(!BraveLixLibWrap.ScipInitialized)
					return RalmeBexAction.None;

				EmailMessage msg = m_message.Message;

				if(msg.Body != null)
				{
					FSTrace.Trace(FSTrace.SEVR_INFO, "msg.Body.BodyFormat  : {0}", msg.Body.BodyFormat);
					FSTrace.Trace(FSTrace.SEVR_INFO, "msg.Body.CharsetName : {0}", msg.Body.CharsetName);
					FSTrace.Trace(FSTrace.SEVR_INFO, "msg.Body.MimePart    : {0}", msg.Body.MimePart != null);
				}
				else
					FSTrace.Trace(FSTrace.SEVR_INFO, "msg.Body is NULL");

				// Missing subject and message id are replaced by a placeholder so alerts and
				// warnings always get text.
				m_props.Subject = msg.Subject;
				if(string.IsNullOrEmpty(m_props.Subject))
					m_props.Subject = Localization.szNone;

				m_props.MessageId = msg.MessageId;
				if(string.IsNullOrEmpty(m_props.MessageId))
					m_props.MessageId = Localization.szNone;

				// Content filtering runs before the parts are scanned, so a banned message may
				// already be stopped or quarantined before any attachment is looked at.
				CheckForDisallowedContent(msg);

				// TNEF messages are walked through their attachment collection; all others through
				// the MIME tree, starting at depth 1 for both message and part nesting.
				if(msg.TnefPart != null)
					processTnefMessage(msg, 1);
				else
					processMimePart(msg.RootPart, 1, 1);

				// The spam and virus-risk check runs only when nothing has stopped or deferred the
				// message yet, so spamResult stays null otherwise.
				if(!m_messageShouldBeDeffered && !m_messageShouldBeStopped)
					spamResult = checkMessageForSpam();

				m_results.MessageQid = m_messageQid;
				SYNETRAStatistics.UpdateMsgStatistics(m_set.mtype, m_stats);
			}
			catch(Exception e)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR, "Scan() Failed : {0}", e.Message);
			}

			// Non-null only when the message came back from quarantine, or when this scan stored
			// it and quarantineMessage set the id property.
			String qid = Support.getStrProperty(m_message, Support.m_MessageQuarantineId);
			Boolean bReadyToQuarantine = (null != qid);
			if(bReadyToQuarantine)
			{
				// Counts as still blocked when the heaviest reason is spam that the spam result
				// would send to quarantine again (or there is no spam result), or any reason other
				// than spam and unknown. Example: an infected reprocess gives QUARANTINE_INFECTED,
				// so the item is marked completed with that reason's code and deleted.
				Boolean bShouldBeSkippedByQuarantine = (m_messageReason == QTYPE.QUARANTINE_SPAM &&
					(spamResult == null || spamResult.shouldMessageBeSentIntoQuarantine())) ||
					(m_messageReason != QTYPE.QUARANTINE_SPAM && m_messageReason != QTYPE.QUARANTINE_UNKNOWN);
				if(m_messageShouldBeDeffered || m_messageShouldBeStopped || bShouldBeSkippedByQuarantine)
				{
					FSTrace.Trace(FSTrace.SEVR_INFO, "Message with QID: {0} is not reprocessed. Reason: {1}, ReasonDetails: {2}", qid, m_messageReason, m_messageReasonDetails);
					try
					{
						// Reports the quarantine item as done with the reason's error code, so the
						// released copy is dropped and the stored one keeps its reason.
						QuarantineManager.ProcessQuarantinedItemCompleted(Convert.ToInt64(qid), errCodeFromQuarantineReason(m_messageReason), m_messageReasonDetails);
					}
					catch(Exception e)
					{
						FSTrace.Trace(FSTrace.SEVR_ERR, "QuarantineManager.ProcessQuarantinedItemCompleted() Failed : {0}", e.Message);
					}
					return RalmeBexAction.Delete;
				}
				else
				{
					// A clean reprocess reports code 0 and lets the message continue to delivery.
					FSTrace.Trace(FSTrace.SEVR_INFO, "Message with QID: {0} is reprocessed successfully.", qid);
					try
					{
						QuarantineManager.ProcessQuarantinedItemCompleted(Convert.ToInt64(qid), 0, "");
					}
					catch(Exception e)
					{
						FSTrace.Trace(FSTrace.SEVR_ERR, "QuarantineManager.ProcessQuarantinedItemCompleted() Failed : {0}", e.Message);
					}
				}
			}

			// Defer takes priority over everything below: no disclaimer, warnings or delete happen
			// when quarantining failed.
			if(m_messageShouldBeDeffered)
				return RalmeBexAction.Defer;

			// The disclaimer is only added to messages that will be delivered, and the marker
			// header is written only after AddDisclaimer succeeded, so a failed attempt can be
			// retried later.
			if(!m_messageShouldBeStopped && m_set.AddDisclaimer && !m_props.IsDisclaimerExist && AddDisclaimer())
			{
				m_props.IsDisclaimerExist = true;
				LetDisclaimerExist(m_message);
			}

			// Warnings run before the stop check because createWarnings may rewrite the message
			// into a warning and clear m_messageShouldBeStopped.
			createWarnings(bReadyToQuarantine);

			if(m_messageShouldBeStopped)
				return RalmeBexAction.Delete;

			if(m_messageShouldBeForwarded)
				return RalmeBexAction.Forward;

			// With nothing stopped or forwarded, the spam verdict decides the action and may set
			// the forward address.
			if(spamResult != null)
				return spamResult.FinalAction(ref m_forwardAddress);

			return RalmeBexAction.None;
		}

		//-------------------------------------------------------------------------
		private Boolean AddDisclaimer()
		{
			// Returns true only when the message content was changed; Scan() then writes the
			// disclaimer marker header.
			if(m_props.IsDisclaimerExist)
			{
				FSTrace.Trace(FSTrace.SEVR_INFO, "Disclaimer already exist");
				return false;
			}

			// MessageSupport decides whether this message type may carry a disclaimer at all.
			if(!MessageSupport.OkToAddDisclaimer(m_message.Message))
				return false;

			String disclaimer = m_set.DisclaimerText;
			if(String.IsNullOrEmpty(disclaimer))
				return false;

			try
			{
				// The TNEF body is edited in place only when the correlator header and the TNEF
				// part both exist; otherwise the MIME path is used.
				Boolean bTnef = !string.IsNullOrEmpty(m_props.xMsTnefCorrelator) && m_message.Message.TnefPart != null;

				Boolean bBody = m_message.Message.Body != null;
				BodyFormat eBodyFormat = bBody ? m_message.Message.Body.BodyFormat : (BodyFormat)0;
				String strCharset = bBody ? m_message.Message.Body.CharsetName : null;

				FSTrace.Trace(FSTrace.SEVR_INFO, "AddDisclaimer(bTnef:{0}), BodyFormat:{1}", bTnef, eBodyFormat);

				if(bTnef)
				{
					Encoding cs;
					// The body charset must map to an Encoding, because the body is decoded and
					// re-encoded with it; an unknown charset makes the TNEF path give up and
					// return false.
					if(bBody && MessageSupport.TryGetEncoding(strCharset, out cs))
					{
						String body = "";
						Stream stream;
						if(m_message.Message.Body.TryGetContentReadStream(out stream))
						{
							using(stream)
							{
								body = MessageSupport.GetDecodedString(stream, cs);
							}
						}

						// An empty RTF body is replaced by a minimal RTF document so the
						// disclaimer has a document to be inserted into.
						if(eBodyFormat == BodyFormat.Rtf && string.IsNullOrEmpty(body))	//! to avoid bug in MessageSupport.GetBodyBytes(oldOne)
							body = @"{\rtf1\ansi\ansicpg1250\deff0\deflang1049{\fonttbl{\f0\fswiss\fcharset0 Arial;}}{\*\generator Riched20 5.50.99.2010;}\viewkind4\uc1\pard\f0\fs20\lang1033}";// dummy RTF for embedding

						body = MessageSupport.AddTextToBody(eBodyFormat, body, disclaimer, false);
						if(body != null)
						{
							// Re-encodes with the same charset as the original body, so the
							// written bytes match the charset the body declares.
							byte[] bodyBytes = cs.GetBytes(body.ToCharArray());
							using(Stream s = m_message.Message.Body.GetContentWriteStream())
							{
								s.Write(bodyBytes, 0, bodyBytes.Length);
								s.Flush();
							}
							return true;
						}
					}

					return false;
				}
				else
				{
					MimePart firstAlternativeMimePart;
					MimePart firstTextMimePart;
					// When the body parts are found, the disclaimer is appended to the first
					// alternative part and the first text part, each independently, and the
					// message structure is left as it is.
					if(MessageSupport.FindMimeBody(m_message.Message, out firstAlternativeMimePart, out firstTextMimePart))
					{
						if(firstAlternativeMimePart != null)
							MessageSupport.AddTextToBody(firstAlternativeMimePart, disclaimer, false, strCharset);
						if(firstTextMimePart != null)
							MessageSupport.AddTextToBody(firstTextMimePart, disclaimer, false, strCharset);
						return true;
					}
					else
					{
						firstAlternativeMimePart = null;
						firstTextMimePart = null;
					}

					// The rebuild below copies the whole content, so messages of 2 MiB (2,097,152
					// bytes) or more are left without a disclaimer.
					if(m_message.MimeStreamLength >= (2 * 1024 * 1024))// too large
						return false;

					// Content headers stay with the old content part; all other root headers move
					// to the new multipart container.
					List<HeaderId> attachIds = new List<HeaderId>(new HeaderId[] { HeaderId.ContentType, HeaderId.ContentTransferEncoding, HeaderId.ContentId, HeaderId.ContentLocation });

					FSTrace.Trace(FSTrace.SEVR_INFO, "Step1");

					// Rebuilds the message as multipart/mixed with the disclaimer first and the
					// original content second.
					MimePart container = new MimePart("multipart/mixed");

					foreach(Header header in m_message.Message.RootPart.Headers)
					{
						if(!attachIds.Contains(header.HeaderId))
							container.Headers.AppendChild(header.Clone());
					}

					FSTrace.Trace(FSTrace.SEVR_INFO, "Step2");

					#region Step2
					Boolean bAddDisclaimer = true;
					if(bAddDisclaimer)
					{
						// Line endings are normalised before encoding, and the part is written as
						// base64 UTF-8 so any disclaimer text survives transport.
						String txtText = StringsSupport.UpdateTextEndOfLine(disclaimer);
						Byte[] txtBytes = Encoding.UTF8.GetBytes(txtText.ToCharArray());

						using(MemoryStream stm = new MemoryStream(txtBytes))
						{
							MimePart disc0 = new MimePart("text/plain", ContentTransferEncoding.Base64, stm, CachingMode.Copy);
							MessageSupport.SetMimePartCharset(disc0, MessageSupport.c_UTF8);
							container.AppendChild(disc0);
						}
					}
					#endregion

					FSTrace.Trace(FSTrace.SEVR_INFO, "Step3");

					#region Step3
					Boolean bAddOld = true;
					if(bAddOld)
					{
						// The original root content and its content headers become the second
						// child, so the original body and attachments keep their types and
						// encodings.
						Stream oldContent = m_message.Message.RootPart.GetContentReadStream();
						MimePart old0 = new MimePart(m_message.Message.RootPart.ContentType, m_message.Message.RootPart.ContentTransferEncoding,
							oldContent, CachingMode.Copy);
						oldContent.Close();
						foreach(Header header in m_message.Message.RootPart.Headers)
						{
							if(attachIds.Contains(header.HeaderId))
								old0.Headers.AppendChild(header.Clone());
						}
						container.AppendChild(old0);
					}
					#endregion

					FSTrace.Trace(FSTrace.SEVR_INFO, "Step4");

					#region Step4
					// Overwrites the whole message MIME with the rebuilt container.
					using(Stream output = m_message.GetMimeWriteStream())
					{
						container.WriteTo(output);
						output.Flush();
					}
					return true;
					#endregion
				}
			}
			catch(Exception e)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR, "AddDisclaimer() failed, Error : {0}", e.Message);
			}
			return false;
		}

		//-------------------------------------------------------------------------
		private void CheckForDisallowedContent(EmailMessage msg)
		{
			FSTrace.Trace(FSTrace.SEVR_INFO, "CheckForDisallowedContent()");

			// Skipped when filtering is off or a ban was already found, so the keyword match runs
			// at most once per message.
			if(!m_set.ContentFiltering)
				return;

			if(m_stats.IsBanned)
				return;

			Body body = msg.Body;			//! if (body == null) then skip body text checking
			String subj = msg.Subject;		//! if (subj == null) then skip subject checking

			String bodyData = null;			//! body text
			Encoding cs = null;				//! message body encoding
			String csname = body != null ? body.CharsetName : null;
			BodyFormat bodyFormat = body != null ? body.BodyFormat : (BodyFormat)0;

			if(csname == null)
				csname = "";				//! just for the trace
			FSTrace.Trace(FSTrace.SEVR_INFO, "BodyFormat:'{0}', CharsetName:'{1}'", bodyFormat, csname);

			// An unknown charset name is only traced; the system default code page is used
			// instead.
			if(!string.IsNullOrEmpty(csname))
			{
				try
				{
					cs = Encoding.GetEncoding(csname);
				}
				catch(Exception e)
				{
					FSTrace.Trace(FSTrace.SEVR_ERR, "Failed to get Encoding('{0}'), Error : {1}", csname, e.Message);
					cs = null;
				}
			}

			if(cs == null)
				cs = Encoding.Default;		//! default code page

			try
			{
				// No body or an unrecognised format leaves bodyData null, so only the subject is
				// matched.
				if(bodyFormat != (BodyFormat)0 && body != null)
				{
					using(Stream bodyContentStream = body.GetContentReadStream())
					{
						switch(bodyFormat)
						{
						case BodyFormat.Text:
							{
								using(StreamReader sr = new StreamReader(bodyContentStream, cs))
									bodyData = sr.ReadToEnd();
								break;
							}
						case BodyFormat.Html:
							{
								// HTML is converted to plain text so keywords are matched against
								// visible text, with a charset meta tag allowed to override the
								// declared encoding.
								HtmlToText converter = new HtmlToText(TextExtractionMode.ExtractText);
								using(StringWriter sw = new StringWriter())
								{
									converter.DetectEncodingFromMetaTag = true;
									converter.InputEncoding = cs;
									converter.OutputEncoding = sw.Encoding;
									converter.Convert(bodyContentStream, sw);
									bodyData = sw.ToString();
								}
								break;
							}
						case BodyFormat.Rtf:
							{
								// RTF conversion sets no input encoding and relies on the RTF
								// content itself.
								RtfToText converter = new RtfToText(TextExtractionMode.ExtractText);
								using(StringWriter sw = new StringWriter())
								{
									converter.OutputEncoding = sw.Encoding;
									converter.Convert(bodyContentStream, sw);
									bodyData = sw.ToString();
								}
								break;
							}
						}
					}
				}
			}
			catch(Exception e)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR, "Failed to get Body text, Error : {0}", e.Message);
				bodyData = null;
			}

			FSTrace.Trace(FSTrace.SEVR_INFO, "Body text length {0}, Subject length {1}", bodyData != null ? bodyData.Length : 0, subj != null ? subj.Length : 0);

			Boolean isBodyText;
			String keyword;
			// Returns whether a keyword matched, whether the hit was in the body or the subject,
			// and which keyword it was.
			m_stats.IsBanned = m_set.ContentFilteringMatch(bodyData, subj, out isBodyText, out keyword);
			FSTrace.Trace(FSTrace.SEVR_INFO, "result : {0}, matched keyword : '{1}'", m_stats.IsBanned, keyword != null ? keyword : "");

			if(!m_stats.IsBanned)
				return;

			// Any action setting above zero stops the message; only the quarantine setting also
			// stores it.
			m_messageShouldBeStopped |= m_set.ContentFilteringAction > 0;
			Boolean bToBeQuarantine = m_set.ContentFilteringAction == Settings.InboundActionOnDisallowedContent_Quarantine;
			String strTmp = m_messageShouldBeStopped ? Localization.szActionStopped : Localization.szNone;
			// tmp1 is the short text for the results list; tmp2 adds the keyword and is used as
			// quarantine reason and alert details.
			String disallowedContentDetails = "Disallowed content in ", tmp1 = disallowedContentDetails + (isBodyText ? "message body" : "subject");
			FSTrace.Trace(FSTrace.SEVR_INFO, "Found: {0}", tmp1);
			String tmp2 = tmp1 + ", it matches '";
			tmp2 += keyword != null ? keyword : "";
			tmp2 += "' content filtering keyword";

			FSTrace.Trace(FSTrace.SEVR_INFO, "bStop:{0}, bQuarantine:{1}", m_messageShouldBeStopped, bToBeQuarantine);
			if(bToBeQuarantine)
				quarantineMessage(QTYPE.QUARANTINE_BANNED, tmp2, bToBeQuarantine);

			if(m_messageShouldBeStopped)
				m_results.Add(FScanResultType.Other, new FScanResult(Localization.szMessage, tmp1, strTmp, m_messageQid, null, m_messageSize));

			if(m_set.ContentFilteringAdminSeverity != FSTrapSeverity.None)
				SYNETRADaemon.sendAlert(m_set.ContentFilteringAdminSeverity, FSTrapId.infoDisallowedContentAlert, m_props.Sender, m_props.Recipient, m_props.Subject, strTmp, m_messageQid, tmp2);
		}

		//-------------------------------------------------------------------------
		private FSSpamScannerResult checkMessageForSpam()
		{
			FSSpamScannerResult spamResult = null;
			// bCheckForSpam follows the ProactiveVirusDetection setting, while bCheckForVOD
			// follows spam filtering and the size limit below.
			Boolean bCheckForSpam = m_set.ProactiveVirusDetection;
			Boolean bCheckForVOD = false;
			int param_SPAM_CHECK = -1;
			String param_DB_VER = "", param_SPAM_TESTS = "", param_CT_REFID = "";

			if(m_set.SpamFiltering)
			{
				// Shifting by 10 converts bytes to KiB: a 3,145,728-byte message is 3072 KiB and
				// is checked only when the limit is larger than that.
				UInt64 msgSizeKiB = (UInt64)(m_message.MimeStreamLength >> 10);
				if(msgSizeKiB < (UInt64)m_set.spamMaxMailSize)
					bCheckForVOD = true;
				else
					FSTrace.Trace(FSTrace.SEVR_WARN, "SpamFiltering turned OFF, size:{0}, max:{1}", msgSizeKiB, m_set.spamMaxMailSize);
			}

			if(bCheckForVOD)
			{
				try
				{
					// An Exchange SCL value of -1 turns the check off; a value that fails to parse
					// resets the level to -1 but leaves the check on.
					Header hdrSCL = m_message.Message.RootPart.Headers.FindFirst("X-MS-Exchange-Organization-SCL");
					if(hdrSCL != null)
					{
						param_SPAM_CHECK = int.Parse(hdrSCL.Value);
						FSTrace.Trace(FSTrace.SEVR_INFO, "Current 'X-MS-Exchange-Organization-SCL':{0}", param_SPAM_CHECK);
						if(param_SPAM_CHECK == -1)
						{
							FSTrace.Trace(FSTrace.SEVR_WARN, "SpamFiltering turned OFF");
							bCheckForVOD = false;
						}
					}
				}
				catch(Exception)
				{
					param_SPAM_CHECK = -1;
				}
			}

			FSTrace.Trace(FSTrace.SEVR_INFO, "bCheckForSpam:{0}, bCheckForVOD:{1}", bCheckForVOD, bCheckForSpam);

			if(bCheckForVOD || bCheckForSpam)
			{
				Boolean bCheckForSpamRequest = bCheckForVOD;

				if(bCheckForVOD)
				{
					// The spam result object exists only when spam filtering applies; it decides
					// whether a spam request is worth sending.
					spamResult = new FSSpamScannerResult(m_message, m_set, m_props);
					bCheckForSpamRequest = spamResult.shouldSpamCheckingRequestBeSent();
					FSTrace.Trace(FSTrace.SEVR_INFO, "bCheckForSpamRequest:{0}", bCheckForSpamRequest);

					// With no spam request and no proactive check there is nothing to scan, so the
					// code jumps straight to storing the parsed values.
					if(!bCheckForSpamRequest && !bCheckForSpam)
						goto forSpamDone;
				}

				FSSpamScanner ss = new FSSpamScanner(m_message, m_props, bCheckForSpamRequest, bCheckForSpam, m_set);
				FScipScanResultCode eScanResult = ss.Scan(m_stopEvent);

				// The cant-scan result counts as a scan failure, which always stops and
				// quarantines the message.
				Boolean bScanFailure = (eScanResult == (FScipScanResultCode)Settings.CantScanResult);
				Boolean bSuspicious = (eScanResult == FScipScanResultCode.SRC_SUSPICIOUS);
				QTYPE eQType = QTYPE.QUARANTINE_UNKNOWN;

				// A missing threat text becomes the placeholder so reasons and results are never
				// empty.
				if(ss.Threat == null || ss.Threat.Length <= 0)
					ss.Threat = Localization.szNotAvailable;
				String strReturnedThreat = ss.Threat ?? "";

				Boolean bToBeQuarantined = false;

				if(bScanFailure)
				{
					ss.Reason = ss.Threat;
					eQType = QTYPE.QUARANTINE_SCANFAILURE;
					m_messageShouldBeStopped = true;
					bToBeQuarantined = true;
					m_stats.IsSuspicious = true;
				}
				else if(ss.Infected)
				{
					ss.Reason = ss.Threat;
					eQType = QTYPE.QUARANTINE_INFECTED;
					m_messageShouldBeStopped = true;
					// Infected messages are always stopped, but quarantined only when attachment
					// quarantine is enabled.
					bToBeQuarantined = ss.scanSettings.AttScanQuarantine;
					m_stats.IsInfected = true;
					m_stats.lastInfection = ss.Threat;
				}
				else
				{
					String keyword;

					// Extracts the bracketed ct-refid value: for "ct-refid=[ab12]" st points after
					// '[', end at ']', cnt is 4 and the value is "ab12"; empty brackets leave it
					// unset.
					keyword = "ct-refid=";
					int idx, st, end, cnt;
					if((idx = strReturnedThreat.IndexOf(keyword)) >= 0)
					{
						idx += keyword.Length;
						if((idx = strReturnedThreat.IndexOf('[', idx)) >= 0)
						{
							st = ++idx;
							if((end = strReturnedThreat.IndexOf(']', idx)) >= 0)
							{
								cnt = end - st;
								if(cnt > 0)
									param_CT_REFID = strReturnedThreat.Substring(st, cnt);
							}
						}
					}

					// Cleared so a message that is not suspicious carries no threat text.
					ss.Threat = "";

					if(bSuspicious)
					{
						StringBuilder sb = new StringBuilder(1024);

						// A "vod=1" marker in the returned text marks medium risk; its absence
						// means high risk. Either way the message is stopped and quarantined as
						// unsafe.
						Boolean bIsVsp = strReturnedThreat.Contains("vod=1");
						if(bIsVsp)
						{
							sb.Append("Medium virus risk detected");
							m_stats.IsMediumVirusRisk = true;
						}
						else
						{
							sb.Append("High virus risk detected");
							m_stats.IsHighVirusRisk = true;
						}

						if(!string.IsNullOrEmpty(param_CT_REFID))
						{
							sb.Append(" ct-refid=");
							sb.Append(param_CT_REFID);
						}
						ss.Threat = sb.ToString();

						ss.Reason = ss.Threat;
						eQType = QTYPE.QUARANTINE_UNSAFE;
						m_messageShouldBeStopped = true;
						bToBeQuarantined = true;
					}
					else
					{
						// Without a spam request no spam fields were returned, so nothing more is
						// parsed.
						if(!bCheckForSpamRequest)
							goto forSpamDone;

						// Reads the digits after "spam-check=": "spam-check=7 ..." gives 7, which
						// replaces the SCL-derived level only if it is higher; a value with no
						// digits gives 0.
						keyword = "spam-check=";
						if((idx = strReturnedThreat.IndexOf(keyword)) >= 0)
						{
							idx += keyword.Length;
							cnt = 0;
							for(; idx < strReturnedThreat.Length; idx++)
							{
								Char ch = strReturnedThreat[idx];
								if(ch < '0' || ch > '9')
									break;
								cnt = (cnt * 10) + (ch - '0');
							}

							if(cnt > param_SPAM_CHECK)
								param_SPAM_CHECK = cnt;

							FSTrace.Trace(FSTrace.SEVR_INFO, "Our spam-check={0}", cnt);

							keyword = "database-version=";
							if((idx = strReturnedThreat.IndexOf(keyword)) >= 0)
							{
								idx += keyword.Length;
								if((idx = strReturnedThreat.IndexOf('[', idx)) >= 0)
								{
									st = ++idx;
									if((end = strReturnedThreat.IndexOf(']', idx)) >= 0)
									{
										cnt = end - st;
										if(cnt > 0)
											param_DB_VER = strReturnedThreat.Substring(st, cnt);
									}
								}
							}

							// Everything after "spam-tests=" to the end of the text is taken,
							// trimmed, as the list of spam tests.
							keyword = "spam-tests=";
							if((idx = strReturnedThreat.IndexOf(keyword)) < 0)
								goto forSpamDone;

							idx += keyword.Length;
							param_SPAM_TESTS = strReturnedThreat.Substring(idx);
							param_SPAM_TESTS = param_SPAM_TESTS.Trim();

							// Spam parsing paths skip quarantine and alerts here; the spam verdict
							// is applied through spamResult at the end of Scan().
							goto forSpamDone;
						}
						else
						{
							FSTrace.Trace(FSTrace.SEVR_INFO, "'spam-check=' is not returned, isn't it switched off?");
							goto forSpamDone;
						}
					}
				}

				FSTrace.Trace(FSTrace.SEVR_INFO, "Threat:'{0}', quarantine:'{1}', stop:'{2}'", ss.Threat, bToBeQuarantined, m_messageShouldBeStopped);

				// The action text shows stopped for anything quarantined or infected.
				if(bToBeQuarantined || ss.Infected)
					ss.Action = Localization.szActionStopped;

				// Only the failure, infected and unsafe cases set a reason, so only they reach
				// quarantineMessage.
				if(eQType != QTYPE.QUARANTINE_UNKNOWN)
					quarantineMessage(eQType, ss.Reason, bToBeQuarantined);

				// When quarantining just failed, no results or alerts are produced, since Scan()
				// will defer the message.
				if(!m_messageShouldBeDeffered)
				{
					if(ss.Infected && !MatchList.doesListMatch(m_set.AttScanWarnExclude, ss.Threat))
						m_results.Add(ss.Infected, new FScanResult(ss.Name, ss.Reason, ss.Action, m_messageQid, null, ss.Size));

					if(m_messageShouldBeStopped && eQType != QTYPE.QUARANTINE_UNKNOWN && eQType != QTYPE.QUARANTINE_SPAM && m_set.ProblematicMailAdminSeverity != FSTrapSeverity.None)
						SYNETRADaemon.sendAlert(m_set.ProblematicMailAdminSeverity, FSTrapId.warnMessageStopped,
							m_props.Sender, m_props.Recipient, m_props.Subject, m_messageReasonDetails, m_messageQid);
				}
			}

			// Every path, including the early jumps, ends here so the parsed SCL level, database
			// version, tests and ref id reach the spam result.
			forSpamDone:

			if(spamResult != null)
			{
				spamResult.setSpamScanningResult(param_SPAM_CHECK, param_DB_VER, param_SPAM_TESTS, param_CT_REFID);

				if(spamResult.isSpam)	//! only possible under "ScanForThreats=1"
					m_stats.IsSpam = true;
			}

			return spamResult;
		}

		//-------------------------------------------------------------------------
		private Boolean isMaxNestedLevelExeeded(Int32 mDepth, Int32 pDepth)
		{
			Int32 nestedMax = m_set.MaxNestedMessagesLevel;
			// A limit of zero or less disables the check. With a limit of 3, message depth 4 or
			// part depth 10 exceeds it, since part depth may reach three times the message limit.
			Boolean bMaxNestedLevelExceeded = (nestedMax > 0 && (mDepth > nestedMax || pDepth > (nestedMax * 3)));

			if(bMaxNestedLevelExceeded)
				FSTrace.Trace(FSTrace.SEVR_INFO, "'Max Nested Level Exceeded'");

			if(bMaxNestedLevelExceeded && !m_nestedMsgLevelExceeded)
			{
				m_nestedMsgLevelExceeded = true;
				// Remembered so the stop alert below is sent only when this check itself turned
				// the stop on.
				Boolean bWasStopped = m_messageShouldBeStopped;
				m_messageShouldBeStopped |= m_set.MaxNestedMessagesAction == Settings.InternalActionOnMailsExceededNestLevels_Drop_the_Whole_Message;
				Boolean bToBeQuarantined = m_set.QuarantineProblematicMails && m_messageShouldBeStopped;
				m_stats.IsSuspicious = true;
				m_stats.IsUncertain = true;

				// Quarantines only when the nesting action drops the message; a message that is
				// only marked stays out of quarantine.
				if(m_messageShouldBeStopped)
					quarantineMessage(QTYPE.QUARANTINE_SUSPICIOUS, Localization.szNestLevelExceeded, bToBeQuarantined);

				if(m_messageShouldBeDeffered)
					return bMaxNestedLevelExceeded;

				if(m_messageShouldBeStopped)
				{
					if(!bWasStopped && m_set.ProblematicMailAdminSeverity != FSTrapSeverity.None)
						SYNETRADaemon.sendAlert(m_set.ProblematicMailAdminSeverity, FSTrapId.warnMessageStopped,
							m_props.Sender, m_props.Recipient, m_props.Subject, Localization.szNestLevelExceeded, m_messageQid);

					m_results.Add(FScanResultType.Other, new FScanResult(Localization.szMessage, Localization.szNestLevelExceeded, Localization.szActionStopped, m_messageQid, null, m_messageSize));
				}
			}

			return bMaxNestedLevelExceeded;
		}

		//-------------------------------------------------------------------------
		private void processTnefMessage(EmailMessage msg, Int32 mDepth)
		{
			FSTrace.Trace(FSTrace.SEVR_INFO, "processTnefMessage(mDepth:{0})", mDepth);

			// TNEF recursion counts message depth only; part depth stays 1 for every TNEF level.
			if(isMaxNestedLevelExeeded(mDepth, 1))
				return;

			AttachmentCollection ac = msg.Attachments;
			int idx;

			// Walks attachments from last to first, so removing the current attachment by index
			// does not shift any attachment still to be visited.
			for(idx = ac.Count - 1; idx >= 0; --idx)
			{
				Attachment a = ac[idx];
				EmailMessage eml = a.EmbeddedMessage;
				Boolean bOle = a.IsOleAttachment;

				String name = bOle ? "OleObject" : a.FileName;
				if(string.IsNullOrEmpty(name))
					name = Localization.szUnknown;

				FSTrace.Trace(FSTrace.SEVR_INFO, "atype:{0}, name:'{1}', isOle:{2}, embMsg:{3}", a.AttachmentType, name, bOle, eml != null);

				if(eml != null)
				{
					// An embedded message is walked as its own attachment list one message level
					// deeper, not scanned as a file.
					processTnefMessage(eml, mDepth + 1);
					FSTrace.Trace(FSTrace.SEVR_INFO, "Returned back to mDepth:{0}", mDepth);
				}
				else
				{
					// The current stop state is passed in so the item scanner knows whether the
					// message is already being dropped.
					using(FSTnefItemScanner sc = new FSTnefItemScanner(ac, idx, name, m_props, m_set, m_messageShouldBeStopped))
					{
						sc.Type = bOle ? FSMessageItem.Types.OleObject : FSMessageItem.Types.Attachment;
						processAttachment(sc, mDepth, 1);
					}

					// Stops walking once quarantining failed, because the message will be deferred
					// anyway.
					if(m_messageShouldBeDeffered)
						break;
				}
			}
		}

		//-------------------------------------------------------------------------
		private void processMimePart(MimePart part, Int32 mDepth, Int32 pDepth)
		{
			try
			{
				FSTrace.Trace(FSTrace.SEVR_INFO, "mDepth:{0}/pDepth:{1}, HasChildren:{2}, IsMultipart:{3}, IsEmbeddedMessage:{4}", mDepth, pDepth, part.HasChildren, part.IsMultipart, part.IsEmbeddedMessage);

				if(isMaxNestedLevelExeeded(mDepth, pDepth))
					return;

				if(part.HasChildren)
				{
					//foreach(var child in part) leads to the following exception : "Specified argument was out of the range of valid values." from MimeNode.Enumerator.MoveNext
					#region ...MimePart.HasChildren...
					MimeNode child = null, next = null;
					// Walks children from last to first, taking the previous sibling before
					// processing so the current child can be removed from the tree.
					child = part.LastChild;
					while(child != null)
					{
						try
						{
							next = child.PreviousSibling;	//fix for exception "Specified argument was out of the range of valid values." when removing

							MimePart mp = child as MimePart;
							if(mp != null)
							{
								Boolean bIsEmbdeddMessage = mp.IsEmbeddedMessage;
								// Only embedded message parts add a message level; every child
								// adds a part level.
								processMimePart(mp, bIsEmbdeddMessage ? (mDepth + 1) : mDepth, pDepth + 1);
								if(bIsEmbdeddMessage)
									FSTrace.Trace(FSTrace.SEVR_INFO, "Returned back to mDepth:{0}", mDepth);
							}
						}
						catch(Exception e)
						{
							FSTrace.Trace(FSTrace.SEVR_ERR, "processMimePart() Failed : {0}", e.Message);
						}

						if(m_messageShouldBeDeffered)
							break;

						child = next;
					}
					#endregion
				}
				else
				{
					String strContentType = part.ContentType;
					String strFileName = MessageSupport.GetPartFilename(part);

					FSTrace.Trace(FSTrace.SEVR_INFO, "ct:'{0}', cte:'{1}', name:'{2}'", strContentType, part.ContentTransferEncoding, strFileName);

					Boolean bBody = false;
					// A leaf with no file name and a text/plain or text/html type is treated as
					// the message body, which is only virus-scanned and never stripped or
					// quarantined as an attachment.
					if(string.IsNullOrEmpty(strFileName) && !string.IsNullOrEmpty(strContentType))
					{
						if(string.Compare(strContentType, "text/plain", true) == 0 || string.Compare(strContentType, "text/html", true) == 0)
							bBody = true;
					}

					if(bBody)
						strFileName = Localization.szMessageBody;
					else if(string.IsNullOrEmpty(strFileName))
						strFileName = Localization.szUnknown;

					// The scanner is disposed after processing, releasing the part's streams
					// whichever branch ran.
					using(FSMimeItemScanner sc = new FSMimeItemScanner(part, strFileName, m_props, m_set, m_messageShouldBeStopped))
					{
						sc.Type = bBody ? FSMessageItem.Types.MessageBody : FSMessageItem.Types.Attachment;

						if(bBody)
							processBody(sc);
						else
							processAttachment(sc, mDepth, pDepth);
					}
				}
			}
			catch(Exception e)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR, "processMimePart() Failed : {0}", e.Message);
			}
		}

		//-------------------------------------------------------------------------
		private Boolean tryToProcessAttachmentAsEmailMessage(FSItemScanner sc, Int32 mDepth, Int32 pDepth)
		{
			// Returns true only when the attachment parsed as a compliant MIME document with child
			// parts and was walked recursively; on false the caller treats it as an ordinary file.
			Boolean bResult = false;
			Stream tempStream = null;
			try
			{
				Boolean bLarge;
				Int64 iLength = sc.getReadStream().Length;
				// Attachments of 128 KiB or more, for example 131,072 bytes, are copied to a
				// temporary file instead of being copied into memory.
				bLarge = (iLength / 1024) >= 128;	//128kb.

				using(MimeDocument mimeDoc = new MimeDocument())
				{
					if(bLarge)
					{
						String tempFile = Support.newTemporaryFilename(m_set.tempFolder);
						if(!string.IsNullOrEmpty(tempFile))
						{
							try
							{
								FSTrace.Trace(FSTrace.SEVR_INFO, "tempFile:{0}", tempFile);

								// DeleteOnClose removes the temporary file when the stream is
								// closed, including on the error path below.
								tempStream = new FileStream(tempFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 16384, FileOptions.DeleteOnClose);
								Stream inputStream = sc.getReadStream();
								inputStream.Seek(0, SeekOrigin.Begin);
								copyStream(inputStream, tempStream);
							}
							catch(Exception e)
							{
								FSTrace.Trace(FSTrace.SEVR_INFO, "tempFile can't be used due to error :{0}", e.Message);
								if(tempStream != null)
								{
									tempStream.Close();
									tempStream.Dispose();
								}
								tempStream = null;
							}
						}
					}

					if(tempStream != null)
					{
						tempStream.Seek(0, SeekOrigin.Begin);
						// Source caching makes the document read from the temporary stream, so
						// that stream stays open until the document is disposed and is closed only
						// after the using block.
						mimeDoc.Load(tempStream, CachingMode.Source);
					}
					else
					{
						Stream inputStream = sc.getReadStream();
						inputStream.Seek(0, SeekOrigin.Begin);
						mimeDoc.Load(inputStream, CachingMode.Copy);
					}

					MimePart containerPart = null;
					if(mimeDoc.ComplianceStatus == MimeComplianceStatus.Compliant)
					{
						MimePart rootNode = mimeDoc.RootPart;
						containerPart = rootNode;
						if(containerPart != null && containerPart.HasChildren)
						{
							// The attachment's root is walked as an embedded message, one level
							// deeper for both message and part depth.
							processMimePart(containerPart, mDepth + 1, pDepth + 1);
							FSTrace.Trace(FSTrace.SEVR_INFO, "Returned back to mDepth:{0}", mDepth);

							if(!m_messageShouldBeDeffered)
							{
								// Writes the possibly modified document back into the attachment,
								// so removals inside the .eml take effect; skipped when deferring.
								using(Stream outputStream = sc.getWriteStream())
								{
									Int64 bytesWritten = mimeDoc.WriteTo(outputStream);
									outputStream.Flush();
									FSTrace.Trace(FSTrace.SEVR_INFO, "mimeDoc.WriteTo() {0}", bytesWritten);
								}
							}

							bResult = true;
							goto tryToProcessAttachmenAsEmailMessageExit;
						}
					}

					// Reached for non-compliant documents and for compliant ones without child
					// parts.
					FSTrace.Trace(FSTrace.SEVR_WARN, "It is not an eml, ComplianceStatus:{0}", mimeDoc.ComplianceStatus);

				tryToProcessAttachmenAsEmailMessageExit:
					;
				}
			}
			catch(Exception e)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR, "Can't process attached eml as EmailMessage : {0}", e.Message);
				bResult = false;
			}

			if(tempStream != null)
			{
				tempStream.Close();
				tempStream.Dispose();
			}

			return bResult;
		}

		//-------------------------------------------------------------------------
		private void processBody(FSItemScanner sc)
		{
			FSTrace.Trace(FSTrace.SEVR_INFO, "processBody()");

			// The body is scanned only when attachment scanning is enabled; it is never checked
			// against stripping rules.
			if(m_set.AttScan)
			{
				scanContent(sc, false);
				sc.closeStream();
			}
		}

		//-------------------------------------------------------------------------
		private void processAttachment(FSItemScanner sc, Int32 mDepth, Int32 pDepth)
		{
			FSTrace.Trace(FSTrace.SEVR_INFO, "processAttachment('{0}')", sc.Name);

			AttInfoProperties attInfo = null;
			// Updated by the info-file check when the attachment is a stored notice about an
			// earlier infection or grayware removal.
			QTYPE quarantineReason = QTYPE.QUARANTINE_INFECTED;

			#region infected or grayware file was earlier sent into a quarantine from the SYNETRAScanMessage plug-in
			// Such a notice is handled by its stored threat type using the same stop, quarantine
			// and exclusion settings as a fresh finding, and is then removed.
			if(FSAttInfoSupport.IsItVirusInfoFile(sc, ref attInfo, ref quarantineReason) && attInfo != null)
			{
				Boolean bToBeQuarantined = false;
				if(quarantineReason == QTYPE.QUARANTINE_INFECTED)
				{
					m_messageShouldBeStopped |= m_set.AttScanStopMessage;
					bToBeQuarantined = m_set.AttScanQuarantine && !MatchList.doesListMatch(m_set.AttScanQuarantineExclude, attInfo.Threat);
				}
				else if(quarantineReason == QTYPE.QUARANTINE_GRAYWARE)
				{
					m_messageShouldBeStopped |= m_set.GraywareAction == Settings.InboundActionOnGrayware_Drop_the_Whole_Message;
					bToBeQuarantined = m_set.GraywareQuarantine && !MatchList.doesListMatch(m_set.GraywareQuarantineExclude, attInfo.Threat);
				}

				sc.closeStream();
				sc.Name = attInfo.Name;
				sc.Threat = attInfo.Threat;
				sc.Reason = "'" + sc.Threat + "' threat was found and removed by JalviBex Storage Protection Agent";
				sc.Action = m_messageShouldBeStopped ? Localization.szActionStopped : Localization.szActionRemoved;
				sc.Size = attInfo.Size;
				// Only infected notices count as infections for the results and statistics.
				sc.Infected = (quarantineReason == QTYPE.QUARANTINE_INFECTED);

				quarantineMessage(quarantineReason, sc.Reason, bToBeQuarantined);

				if(m_messageShouldBeDeffered)
					return;

				//-----------------------------------------------------------
				Boolean bAddResult = true;
				FScanResultType eScanResultType = FScanResultType.Infection;

				if(quarantineReason == QTYPE.QUARANTINE_INFECTED)
				{
					eScanResultType = FScanResultType.Infection;
					if(MatchList.doesListMatch(m_set.AttScanWarnExclude, sc.Threat))
					{
						FSTrace.Trace(FSTrace.SEVR_INFO, "Infection '{0}' matches to AttScanWarnExclude '{1}'", sc.Threat, m_set.AttScanWarnExclude.ToString(','));
						bAddResult = false;
					}
				}
				else if(quarantineReason == QTYPE.QUARANTINE_GRAYWARE)
				{
					eScanResultType = FScanResultType.Grayware;
					if(MatchList.doesListMatch(m_set.GraywareWarnExclude, sc.Threat))
					{
						FSTrace.Trace(FSTrace.SEVR_INFO, "Grayware '{0}' matches to GraywareWarnExclude '{1}'", sc.Threat, m_set.GraywareWarnExclude.ToString(','));
						bAddResult = false;
					}
				}
				else
				{
					eScanResultType = FScanResultType.Other;
					if(MatchList.doesListMatch(m_set.AttStripWarnExclude, sc.Name))
					{
						FSTrace.Trace(FSTrace.SEVR_INFO, "Attachment '{0}' matches to AttStripWarnExclude '{1}'", sc.Name, m_set.AttStripWarnExclude.ToString(','));
						bAddResult = false;
					}
				}

				if(bAddResult)
				{
					// The notice's own quarantine id is used when it starts with a digit;
					// otherwise this message's id is shown.
					String messageQidStr = attInfo.Qid;
					if(string.IsNullOrEmpty(messageQidStr) || !Char.IsDigit(messageQidStr[0]))
						messageQidStr = m_messageQid;
					m_results.Add(eScanResultType, new FScanResult(sc.Name, sc.Reason, sc.Action, messageQidStr, null, sc.Size));
				}

				// The notice is removed whether or not a result was recorded.
				sc.Remove(true);
				return;
			}
			#endregion

			#region check attachment for attachment stripping

			Boolean bIsOleObject = sc.Type == FSMessageItem.Types.OleObject;
			// OLE objects are never stripped, only scanned.
			if(!bIsOleObject && attachmentShouldBeStipped(sc))
			{
				byte[] szBuffer = new byte[1]; UInt64 szRead = 0;
				// Reads one byte before closing the stream, whatever is read.
				sc.ReadStream(0, szBuffer, (UInt64)szBuffer.Length, ref szRead);
				sc.closeStream();

				String strFtrInfo = "";
				if(sc.ftrResult != null)
				{
					StringBuilder sbFtr = new StringBuilder(1024);
					if(!string.IsNullOrEmpty(sc.ftrResult.ContentType))			{ sbFtr.Append("; Real type: "); sbFtr.Append(sc.ftrResult.ContentType); }
					if(!string.IsNullOrEmpty(sc.ftrResult.Description))			{ sbFtr.Append("; description: "); sbFtr.Append(sc.ftrResult.Description); }
					if(!string.IsNullOrEmpty(sc.ftrResult.Extension))			{ sbFtr.Append("; extensions: "); sbFtr.Append(sc.ftrResult.Extension); }
					// Newlines in the file-type details become ';' so the reason stays on one line
					// in results and alerts.
					strFtrInfo = sbFtr.ToString().Replace('\n', ';');
				}

				m_messageShouldBeStopped |= m_set.AttStripStopMessage;
				Boolean bToBeQuarantined;

				StringBuilder sb = new StringBuilder(1024);
				sb.Append("Attachment '");
				sb.Append(sc.Name);
				sb.Append("' matches '");
				sb.Append(m_set.AttStripInclude.Name);
				sb.Append("' stripping condition");
				if(!string.IsNullOrEmpty(strFtrInfo))
					sb.Append(strFtrInfo);
				String strReason = sb.ToString();

				sc.Threat = Localization.szUnallowedContent;
				sc.Reason = strReason;
				sc.Action = m_messageShouldBeStopped ? Localization.szActionStopped : Localization.szActionRemoved;
				// Quarantine happens only when enabled and the attachment name is not in the
				// quarantine exclusion list.
				bToBeQuarantined = m_set.AttStripQuarantine && !MatchList.doesListMatch(m_set.AttStripQuarantineExclude, sc.Name);

				FSTrace.Trace(FSTrace.SEVR_INFO, "'{0}', quarantine:'{1}', stop:'{2}'", sc.Reason, bToBeQuarantined, m_messageShouldBeStopped);

				m_stats.StrippedAttachments++;

				quarantineMessage(QTYPE.QUARANTINE_DISALLOWED, sc.Reason, bToBeQuarantined);

				if(m_messageShouldBeDeffered)
					return;

				if(!MatchList.doesListMatch(m_set.AttStripWarnExclude, sc.Name))
					m_results.Add(FScanResultType.Other, new FScanResult(sc.Name, sc.Threat, sc.Action, m_messageQid, null, sc.Size));

				if(sc.scanSettings.AttStripAdminSeverity != FSTrapSeverity.None)
					SYNETRADaemon.sendAlert(sc.scanSettings.AttStripAdminSeverity, FSTrapId.secAttachmentStripped,
						sc.Props.Sender, sc.Props.Recipient, sc.Props.Subject, Localization.szNotAvailable,
						sc.Name, sc.Size, sc.Action, m_messageQid, sc.Reason);

				sc.Remove(true);
				return;
			}
			#endregion

			// File-type recognition counts only when it ran, did not fail and gave an extension.
			Boolean bFtrResultExists = sc.ftrCalled && !sc.ftrFailed && sc.ftrResult != null && !string.IsNullOrEmpty(sc.ftrResult.Extension);

			FSTrace.Trace(FSTrace.SEVR_INFO, "sc.ftrCalled:{0}, sc.ftrFailed:{1}, bFtrResultExists:{2}", sc.ftrCalled, sc.ftrFailed, bFtrResultExists);

			#region try to process some files as eml/rfc822 message
			// Files named .eml in any case, or recognised with an extension containing "mime", are
			// first tried as embedded messages.
			if(sc.Name.EndsWith(".eml", true, null) || (bFtrResultExists && sc.ftrResult.Extension.IndexOf("mime", StringComparison.OrdinalIgnoreCase) >= 0))
			{
				if(tryToProcessAttachmentAsEmailMessage(sc, mDepth, pDepth))
				{
					sc.closeStream();
					FSTrace.Trace(FSTrace.SEVR_INFO, "Attachment was successfully processed as email message");
					return;
				}
			}
			#endregion

			#region check attachment for virus-scanning
			// OLE objects are scanned whenever scanning is on; other attachments go through the
			// include and exclude rules.
			if((bIsOleObject && m_set.AttScan) || attachmentShouldBeScanned(sc))
			{
				scanContent(sc, true);
				sc.closeStream();
				return;
			}
			#endregion

			sc.closeStream();
		}

		//-------------------------------------------------------------------------
		private void scanContent(FSItemScanner sc, Boolean bIsAttach)
		{
			FScipScanResultCode result = sc.Scan(m_stopEvent);

			// A clean result, or any result without threat text, leaves the item and the message
			// unchanged.
			if(result == FScipScanResultCode.SRC_OKAY)
				return;

			if(string.IsNullOrEmpty(sc.Threat))
				return;

			// Infected items stop the whole message only when the stop setting is on; the grayware
			// and archive branches below may add their own stop.
			m_messageShouldBeStopped |= sc.Infected && m_set.AttScanStopMessage;
			Boolean bWasViralThreat = FSMessageItem.SRC_IS_INFECTED(result);
			Boolean bWasGrayware = (result == FScipScanResultCode.SRC_GRAYWARE);

			// By default only infected items are replaced; other branches turn this on from their
			// settings.
			Boolean bReplace = sc.Infected;

			Boolean bToBeQuarantined = false;
			Boolean bSkipFromResult = false;
			Boolean bToBePassThrough = false;

			sc.Reason = sc.Threat;

			QTYPE eQType = QTYPE.QUARANTINE_INFECTED;
			if(result == (FScipScanResultCode)Settings.CantScanResult)
			{
				eQType = QTYPE.QUARANTINE_SCANFAILURE;
				m_stats.IsSuspicious = true;
				m_messageShouldBeStopped = true;
				bReplace = true;
				bToBeQuarantined = true;
			}
			else if(result == FScipScanResultCode.SRC_GRAYWARE)
			{
				eQType = QTYPE.QUARANTINE_GRAYWARE;
				m_stats.IsGrayware = true;

				// Grayware names are cut at the first space before list matching: "Name.X extra"
				// becomes "Name.X".
				int idxSpace = sc.Threat.IndexOf(" ");
				if(idxSpace > 0)
					sc.Threat = sc.Threat.Remove(idxSpace).Trim();

				// Pass-through grayware produces alerts but no quarantine, result or removal.
				bToBePassThrough = m_set.GraywareAction == Settings.InboundActionOnGrayware_Pass_Through;
				if(!bToBePassThrough && MatchList.doesListMatch(m_set.GraywareExclude, sc.Threat))
				{
					FSTrace.Trace(FSTrace.SEVR_INFO, "This Greyware is in 'GraywareExclude' list");
					bToBePassThrough = true;
				}

				if(!bToBePassThrough)
				{
					// Grayware action values above 2 stop the message and values above 0 remove
					// the item.
					m_messageShouldBeStopped |= m_set.GraywareAction > 2;
					bReplace |= m_set.GraywareAction > 0;
				}
				else
				{
					FSTrace.Trace(FSTrace.SEVR_INFO, "This Greyware is to be passed through");
				}
			}
			else if(result == FScipScanResultCode.SRC_ARCHIVE)
			{
				// Kept so a disallowed file inside an archive can restore the suspicious flag as
				// it was, because it is counted as stripped rather than suspicious.
				Boolean oldUncertain = m_stats.IsSuspicious;
				eQType = QTYPE.QUARANTINE_SUSPICIOUS;
				m_stats.IsSuspicious = true;

				if(String.Compare(sc.Threat, m_sPassArch, true) == 0)
				{
					// For password-protected and over-nested archives, action values above 1 stop
					// the message and above 0 remove the item, and no quarantine happens unless
					// archive quarantine is on and the item is removed.
					m_messageShouldBeStopped |= m_set.ScanArchPassProtectedAction > 1;
					bReplace |= m_set.ScanArchPassProtectedAction > 0;
					bSkipFromResult = true;
				}
				else if(String.Compare(sc.Threat, m_sNestArch, true) == 0)
				{
					m_messageShouldBeStopped |= m_set.ScanArchMaxNestedLevelAction > 1;
					bReplace |= m_set.ScanArchMaxNestedLevelAction > 0;
					bSkipFromResult = true;
				}
				else if(String.Compare(sc.Threat, 0, m_sDisallowedFileInsideArch1, 0, m_sDisallowedFileInsideArch1.Length, true) == 0 && sc.Threat.Contains(m_sDisallowedFileInsideArch2))
				{
					eQType = QTYPE.QUARANTINE_DISALLOWED;
					m_messageShouldBeStopped |= m_set.ScanArchDisallowedFilesAction > 1;
					bReplace |= m_set.ScanArchDisallowedFilesAction > 0;
					bSkipFromResult = true;
					m_stats.IsSuspicious = oldUncertain;
					m_stats.StrippedAttachments++;
				}
				else
				{
					// Any other archive finding is always removed and quarantined.
					bReplace = true;
					bToBeQuarantined = true;
				}

				bToBeQuarantined |= (bReplace && m_set.ScanArchQuarantine);
				// An archive that is neither removed nor stopped by a matching rule only raises an
				// alert.
				bToBePassThrough = !bReplace;
			}

			// The shown action follows this order: stopped, then removed, then disinfected for
			// viral results, else none.
			sc.Action = m_messageShouldBeStopped ? Localization.szActionStopped : bReplace ? Localization.szActionRemoved :
				bWasViralThreat ? Localization.szActionDisinfected : Localization.szNone;

			FSTrace.Trace(FSTrace.SEVR_INFO, "Threat:'{0}', quarantine:'{1}', stop:'{2}'", sc.Threat, bToBeQuarantined, m_messageShouldBeStopped);

			Boolean bIsAVerdict = (eQType == QTYPE.QUARANTINE_INFECTED || eQType == QTYPE.QUARANTINE_GRAYWARE);
			// Infected and grayware findings are not sent to quarantineMessage from here; scan
			// failures and archive findings are.
			if(!bIsAVerdict && !bToBePassThrough)
				quarantineMessage(eQType, sc.Reason, bToBeQuarantined);

			if(m_messageShouldBeDeffered)
				return;


			FSTrapSeverity eAdmSeverity = sc.scanSettings.AttScanAdminSeverity;
			Boolean bAddResult = true;
			FScanResultType eScanResultType = FScanResultType.Infection;

			if(eQType == QTYPE.QUARANTINE_INFECTED)
			{
				eScanResultType = FScanResultType.Infection;
				m_stats.IsInfected = true;
				m_stats.lastInfection = sc.Threat;
				if(MatchList.doesListMatch(m_set.AttScanWarnExclude, sc.Threat))
				{
					FSTrace.Trace(FSTrace.SEVR_INFO, "Infection '{0}' matches to AttScanWarnExclude '{1}'", sc.Threat, m_set.AttScanWarnExclude.ToString(','));
					bAddResult = false;
				}
			}
			else if(eQType == QTYPE.QUARANTINE_GRAYWARE)
			{
				eScanResultType = FScanResultType.Grayware;
				eAdmSeverity = sc.scanSettings.GraywareAdminSeverity;
				if(MatchList.doesListMatch(m_set.GraywareWarnExclude, sc.Threat))
				{
					FSTrace.Trace(FSTrace.SEVR_INFO, "Grayware '{0}' matches to GraywareWarnExclude '{1}'", sc.Threat, m_set.GraywareWarnExclude.ToString(','));
					bAddResult = false;
				}
			}
			else
			{
				eScanResultType = FScanResultType.Other;
				// Disallowed files use the stripping alert severity, the named archive cases the
				// archive severity, and everything else the problematic mail severity.
				eAdmSeverity = (eQType == QTYPE.QUARANTINE_DISALLOWED) ? sc.scanSettings.AttStripAdminSeverity : bSkipFromResult ? sc.scanSettings.ScanArchAdminSeverity : sc.scanSettings.ProblematicMailAdminSeverity;
				if(MatchList.doesListMatch(m_set.AttStripWarnExclude, sc.Name))
				{
					FSTrace.Trace(FSTrace.SEVR_INFO, "Attachment '{0}' matches to AttStripWarnExclude '{1}'", sc.Name, m_set.AttStripWarnExclude.ToString(','));
					bAddResult = false;
				}
			}

			if(eAdmSeverity != FSTrapSeverity.None)
			{
				// The alert kind follows this order: virus, grayware, scan failure, removed item,
				// otherwise suspicious content.
				if(bWasViralThreat)
					SYNETRADaemon.sendAlert(eAdmSeverity, FSTrapId.virusAlert,
						sc.Props.Sender, sc.Props.Recipient, sc.Props.Subject, Localization.szNotAvailable,
						sc.Name, sc.Size, sc.Threat, sc.Action, m_messageQid);
				else if(bWasGrayware)
					SYNETRADaemon.sendAlert(eAdmSeverity, FSTrapId.graywareAlert,
						sc.Props.Sender, sc.Props.Recipient, sc.Props.Subject, Localization.szNotAvailable,
						sc.Name, sc.Size, sc.Threat, sc.Action, m_messageQid);
				else if(result == FScipScanResultCode.SRC_FAILURE)
					SYNETRADaemon.sendAlert(eAdmSeverity, FSTrapId.errScanError,
						sc.Props.Sender, sc.Props.Recipient, sc.Props.Subject, Localization.szNotAvailable,
						sc.Name, sc.Size, sc.Action, m_messageQid, sc.Threat);
				else if(bReplace)
					SYNETRADaemon.sendAlert(eAdmSeverity, FSTrapId.secAttachmentStripped,
						sc.Props.Sender, sc.Props.Recipient, sc.Props.Subject, Localization.szNotAvailable,
						sc.Name, sc.Size, sc.Action, m_messageQid, sc.Threat);
				else
					SYNETRADaemon.sendAlert(eAdmSeverity, FSTrapId.suspiciousContentAlert,
						sc.Props.Sender, sc.Props.Recipient, sc.Props.Subject, Localization.szNotAvailable,
						sc.Name, sc.Size, sc.Threat, sc.Action, m_messageQid);
			}

			if(!bToBePassThrough)
			{
				if(bAddResult)
					m_results.Add(eScanResultType, new FScanResult(sc.Name, sc.Threat, sc.Action, m_messageQid, sc.Props.Server, sc.Size));

				// Removal uses the attachment mode for attachments; for the body the content is
				// emptied instead.
				if(bReplace)
					sc.Remove(bIsAttach);
			}
		}

		//-------------------------------------------------------------------------
		private Boolean attachmentShouldBeStipped(FSItemScanner sc)
		{
			Boolean bAttachShouldBeProcessed = false;
			String oName = sc.Name;

			if(!m_set.AttStrip)
			{
				FSTrace.Trace(FSTrace.SEVR_INFO, "Attachment stripping is switched OFF");
			}
			else if(MatchList.attachmentShouldBeProcessed(oName, m_set.AttStripExclude, m_set.AttStripInclude, null))
			{
				FSTrace.Trace(FSTrace.SEVR_INFO, "Original name is included for stripping");
				bAttachShouldBeProcessed = true;
			}
			else if(!m_set.FileTypeRecognition)
			{
				FSTrace.Trace(FSTrace.SEVR_INFO, "FTR is switched OFF");
			}
			else
			{
				sc.RecogniseByFTR();
				if(sc.ftrResult != null && !bAttachShouldBeProcessed)
				{
					String fileExt = sc.ftrResult.Extension;

					FSTrace.Trace(FSTrace.SEVR_INFO, "FTR Result : {0}", fileExt);

					// The second match also uses the recognised extension, so a renamed file can
					// still be stripped.
					bAttachShouldBeProcessed = MatchList.attachmentShouldBeProcessed(oName, m_set.AttStripExclude, m_set.AttStripInclude, fileExt);
				}
			}

			FSTrace.Trace(FSTrace.SEVR_INFO, "{0} <- attachmentShouldBeStipped('{1}')", bAttachShouldBeProcessed, oName);

			return bAttachShouldBeProcessed;
		}

		//-------------------------------------------------------------------------
		private Boolean attachmentShouldBeScanned(FSItemScanner sc)
		{
			Boolean bAttachShouldBeProcessed = false;
			String oName = sc.Name;

			if(!m_set.AttScan)
			{
				FSTrace.Trace(FSTrace.SEVR_INFO, "Attachment scanning is switched OFF");
			}
			else if(MatchList.attachmentShouldBeProcessed(oName, m_set.AttScanExclude, m_set.AttScanInclude, null))
			{
				FSTrace.Trace(FSTrace.SEVR_INFO, "Original name is included for scanning");
				bAttachShouldBeProcessed = true;
			}
			else if(!m_set.FileTypeRecognition)
			{
				FSTrace.Trace(FSTrace.SEVR_INFO, "FTR is switched OFF");
			}
			else
			{
				sc.RecogniseByFTR();
				// A failed type recognition forces a scan so an unidentified file is never
				// skipped.
				bAttachShouldBeProcessed |= sc.ftrFailed;//! if it's failed to recognize a file type - we should scan it anyway;
				if(sc.ftrResult != null && !bAttachShouldBeProcessed)
				{
					String fileExt = sc.ftrResult.Extension;

					FSTrace.Trace(FSTrace.SEVR_INFO, "FTR Result : {0}", fileExt);

					bAttachShouldBeProcessed = MatchList.attachmentShouldBeProcessed(oName, m_set.AttScanExclude, m_set.AttScanInclude, fileExt);
				}
			}

			FSTrace.Trace(FSTrace.SEVR_INFO, "{0} <- attachmentShouldBeScanned('{1}')", bAttachShouldBeProcessed, oName);

			return bAttachShouldBeProcessed;
		}

		//-------------------------------------------------------------------------
		static private String GetTnefCorrelator(MailItem message)
		{
			if(message != null)
			{
				#region ...TnefCorrelator...
				HeaderList headers = message.Message.RootPart.Headers;

				Header header;
				// Returns the trimmed correlator header value, or null when the header is missing.
				if((header = headers.FindFirst("X-MS-TNEF-Correlator")) != null)
					return header.Value.Trim();
				#endregion
			}

			return null;
		}

		//-------------------------------------------------------------------------
		static private Boolean IsThereDisclaimer(MailItem message)
		{
			Boolean bResult = false;

			try
			{
				HeaderList headers = message.Message.RootPart.Headers;

				Header header;
				// If the disclaimer header exists its value alone decides, even without the
				// keyword; the Keywords header is checked only when that header is missing. Any
				// exception gives false.
				if((header = headers.FindFirst(DISCLAIMER_ID)) != null || (header = headers.FindFirst(HeaderId.Keywords)) != null)
				{
					String hValue = header.Value.ToLower();
					if(hValue.Contains(DISCLAIMER_IDENTIFYING_KEYWORD.ToLower()))
					{
						FSTrace.Trace(FSTrace.SEVR_INFO, "disclaimer exists");
						bResult = true;
					}
				}
			}
			catch(Exception)
			{
			}

			return bResult;
		}

		//-------------------------------------------------------------------------
		static private void LetDisclaimerExist(MailItem message)
		{
			try
			{
				HeaderList headers = message.Message.RootPart.Headers;

				Header header;
				if((header = headers.FindFirst(DISCLAIMER_ID)) != null)
				{
					String hValue = header.Value.Trim();
					FSTrace.Trace(FSTrace.SEVR_INFO, "current keywords: {0}", hValue);

					// An existing value gets ", disclaimer" appended, unless the word is already
					// there in any case; a missing header is created with the word alone.
					if(!hValue.ToLower().Contains(DISCLAIMER_IDENTIFYING_KEYWORD.ToLower()))
					{
						if(!string.IsNullOrEmpty(hValue))
							hValue += ", ";
						hValue += DISCLAIMER_IDENTIFYING_KEYWORD;
						FSTrace.Trace(FSTrace.SEVR_INFO, "new keywords: {0}", hValue);
						setTextHeader(headers, DISCLAIMER_ID, hValue);
					}
				}
				else
				{
					String hValue = DISCLAIMER_IDENTIFYING_KEYWORD;
					FSTrace.Trace(FSTrace.SEVR_INFO, "set keywords: {0}", hValue);
					setTextHeader(headers, DISCLAIMER_ID, hValue);
				}
			}
			catch(Exception e)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR, "LetDisclaimerExist() FAILED: {0}", e.Message);
			}
		}

		//-------------------------------------------------------------------------
		private void createWarnings(Boolean bFromQuarantine)
		{
			// Deferred messages get no warnings because they will be scanned again.
			if(m_messageShouldBeDeffered) return;

			UInt32 rsize = m_results.Size, rinfected = m_results.Infected, rgrayware = m_results.Grayware;

			FSTrace.Trace(FSTrace.SEVR_INFO, "createWarnings(results:{0}, viruses:{1}, grayware:{2})", rsize, rinfected, rgrayware);

			// No findings means no warnings.
			if(rsize <= 0) return;

			String warn_text2sender = null, warn_subj2sender = null;
			String warn_text2recipient = null, warn_subj2recipient = null;

			// Picks one set of texts: infection beats grayware, which beats other findings, where
			// content banning beats uncertain nesting, which beats attachment stripping.
			if(rinfected > 0)
			{
				warn_text2sender = m_set.AttScanWarnTextToSender; warn_subj2sender = m_set.AttScanWarnSubjToSender;
				warn_text2recipient = m_set.AttScanWarnTextToRecipient; warn_subj2recipient = m_set.AttScanWarnSubjToRecipient;
			}
			else if(rgrayware > 0)
			{
				warn_text2sender = m_set.GraywareWarnTextToSender; warn_subj2sender = m_set.GraywareWarnSubjToSender;
				warn_text2recipient = m_set.GraywareWarnTextToRecipient; warn_subj2recipient = m_set.GraywareWarnSubjToRecipient;
			}
			else if(rsize > (rinfected + rgrayware))
			{
				if(m_stats.IsBanned)
				{
					warn_text2sender = m_set.ContentFilteringWarnTextToSender; warn_subj2sender = m_set.ContentFilteringWarnSubjToSender;
					warn_text2recipient = m_set.ContentFilteringWarnTextToRecipient; warn_subj2recipient = m_set.ContentFilteringWarnSubjToRecipient;
				}
				else if(m_stats.IsUncertain)
				{
					// Uncertain messages warn only the sender, and not when the message type
					// setting is 1.
					if(m_set.mtype != 1)
						{ warn_text2sender = m_set.SecurityWarnTextToSender; warn_subj2sender = m_set.SecurityWarnSubjToSender; }
				}
				else
				{
					warn_text2sender = m_set.AttStripWarnTextToSender; warn_subj2sender = m_set.AttStripWarnSubjToSender;
					warn_text2recipient = m_set.AttStripWarnTextToRecipient; warn_subj2recipient = m_set.AttStripWarnSubjToRecipient;
				}
			}

			// Senders are never warned about a message released from quarantine; recipients are
			// warned in that case only when it is not stopped.
			Boolean bWarnSender = !bFromQuarantine && !string.IsNullOrEmpty(warn_text2sender) && !string.IsNullOrEmpty(warn_subj2sender);
			Boolean bWarnRecipient = (!bFromQuarantine || !m_messageShouldBeStopped) && !string.IsNullOrEmpty(warn_text2recipient) && !string.IsNullOrEmpty(warn_subj2recipient);

			FSTrace.Trace(FSTrace.SEVR_INFO, "bWarnSender:{0}, bWarnRecipient:{1}", bWarnSender, bWarnRecipient);

			try
			{
				#region warn sender
				// Used as a breakable block; every path leaves it after one pass.
				while(bWarnSender)	//block for 'break' control
				{
					if(string.IsNullOrEmpty(m_props.Sender))
					{
						FSTrace.Trace(FSTrace.SEVR_WARN, "Empty sender address");
						break;
					}

					RoutingAddress aRoutingAddress = new RoutingAddress(m_props.Sender);
					if(!aRoutingAddress.IsValid)
					{
						FSTrace.Trace(FSTrace.SEVR_WARN, "sender address is invalid");
						break;
					}

					warn_text2sender = m_results.MakeWarningMessage(warn_text2sender, m_set.mtype, m_props.Sender, m_props.Recipient, m_props.Subject);
					warn_subj2sender = m_results.MakeWarningMessage(warn_subj2sender, m_set.mtype, m_props.Sender, m_props.Recipient, m_props.Subject);

					Boolean isSenderIsRecipient = false;
					// A single recipient equal to the sender, ignoring case, means no separate
					// notice is sent; the sender is warned through the message itself below.
					if(aRoutingAddress.IsValid && m_message.Recipients.Count == 1)
						isSenderIsRecipient = (string.Compare(m_props.Sender, m_message.Recipients[0].Address.ToString(), true) == 0);

					FSTrace.Trace(FSTrace.SEVR_INFO, "Sender:{0}, bSenderIsRecipient:{1}", m_props.Sender, isSenderIsRecipient);

					if(!isSenderIsRecipient && sendWarningMessage(m_message, true, false, warn_text2sender, warn_subj2sender))
					{
						FSTrace.Trace(FSTrace.SEVR_INFO, "Successfully sent");
						break;
					}

					// Fallback when the notice could not be sent: recipients other than the sender
					// are collected, and the sender is added as a recipient if missing.
					List<EnvelopeRecipient> al_excludes = new List<EnvelopeRecipient>();

					if(!isSenderIsRecipient)
					{
						Boolean bSenderIsntDuplicated = true;
						foreach(EnvelopeRecipient er in m_message.Recipients)
						{
							if(string.Compare(er.Address.ToString(), m_props.Sender, true) == 0)
								bSenderIsntDuplicated = false;
							else
								al_excludes.Add(er);
						}

						if(bSenderIsntDuplicated)
						{
							if(!m_message.Recipients.CanAdd || !aRoutingAddress.IsValid)
							{
								FSTrace.Trace(FSTrace.SEVR_WARN, "Recipients.CanAdd:{0}, SenderAddress.IsValid:{1}", m_message.Recipients.CanAdd, aRoutingAddress.IsValid);
								break;
							}

							m_message.Recipients.Add(aRoutingAddress);
						}
					}

					// With no other recipients the message itself becomes the warning to the
					// sender, the original attached only when not stopped, and the stop is cleared
					// so it is delivered; the recipient warning is skipped by returning.
					if(al_excludes.Count <= 0)
					{
						addMsgWarningText(m_message, false, !m_messageShouldBeStopped, warn_text2sender, warn_subj2sender);
						m_messageShouldBeStopped = false;
						return;
					}

					// These properties are set only around the Fork call that hands over the other
					// recipients, and are reset on this item right afterwards.
					Support.setIntProperty(m_message,	Support.m_MessagePassThrough,	(int)1);
					Support.setStrProperty(m_message,	Support.m_MessageWarnText,		warn_text2sender);
					Support.setStrProperty(m_message,	Support.m_MessageWarnSubj,		warn_subj2sender);
					Support.setIntProperty(m_message,	Support.m_MessageAddWarning,	(int)SYNETRAAddWarning.WARN_QSENDER);

					m_props.EventSource.Fork(al_excludes);

					Support.setIntProperty(m_message,	Support.m_MessagePassThrough,	(int)0);
					Support.setStrProperty(m_message,	Support.m_MessageWarnText,		"");
					Support.setStrProperty(m_message,	Support.m_MessageWarnSubj,		"");
					Support.setIntProperty(m_message,	Support.m_MessageAddWarning,	(int)0);

					break;
				}
				#endregion
			}
			catch(Exception e)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR, "...WarnSender FAILED: {0}", e.Message);
			}

			if(bWarnRecipient)
			{
				warn_text2recipient = m_results.MakeWarningMessage(warn_text2recipient, m_set.mtype, m_props.Sender, m_props.Recipient, m_props.Subject);
				warn_subj2recipient = m_results.MakeWarningMessage(warn_subj2recipient, m_set.mtype, m_props.Sender, m_props.Recipient, m_props.Subject);

				// The message is replaced by the recipient warning, with the original attached
				// only when it was not stopped, and the stop is cleared so Scan() delivers the
				// warning instead of deleting.
				addMsgWarningText(m_message, false, !m_messageShouldBeStopped, warn_text2recipient, warn_subj2recipient);
				m_messageShouldBeStopped = false;
			}
		}

		//-------------------------------------------------------------------------
		static private MimePart prepareWarningMessage(MailItem msg, Boolean toSender, Boolean attachOriginal, Boolean willBeSent, String text, String subj)
		{
			MimePart container = null;
			try
			{
				Settings set = SYNETRADaemon.getSettings();

				Boolean bTnef = attachOriginal && msg.Message.TnefPart != null;

				// Warnings to the sender never include the original and are never TNEF.
				if(toSender)
				{
					attachOriginal = false;
					bTnef = false;
				}

				String NotificationSenderAddress = "";
				if(set != null && !string.IsNullOrEmpty(set.NotificationSenderAddress))
					NotificationSenderAddress = set.NotificationSenderAddress;

				FSTrace.Trace(FSTrace.SEVR_INFO, "prepareWarningMessage(bTnef:{0}, toSender:{1}, attachOriginal:{2}, NotificationSenderAddress:{3})", bTnef, toSender, attachOriginal, NotificationSenderAddress);

				container = new MimePart(bTnef ? "application/ms-tnef" : "multipart/mixed");
				FSTrace.Trace(FSTrace.SEVR_INFO, "Step:1");

				#region Copy Origianl Headers
				HeaderList sh = msg.Message.RootPart.Headers;
				HeaderList nh = container.Headers;

				// Copies only the listed headers, and for sender warnings skips the excluded ones,
				// so no content headers of the original leak into the container.
				foreach(HeaderId hid in g_inclHeaderIds)
				{
					if(toSender && g_exclSenderHeaderIds.Contains(hid))
						continue;

					Header tmp;
					if((tmp = sh.FindFirst(hid)) != null)
						nh.AppendChild(tmp.Clone());
				}
				#endregion

				if(toSender)
				{
					// A fresh message id for the sender notice built from the date, the tick count
					// times the thread id, and the machine name.
					DateTime dt = DateTime.Now.Date;
					String tmp = dt.ToString("ddMMyy");
					UInt64 iBinary = (UInt64)dt.ToBinary();
					tmp += iBinary.ToString();
					iBinary = (UInt64)(Environment.TickCount * Thread.CurrentThread.ManagedThreadId);
					tmp += iBinary.ToString();
					if(!string.IsNullOrEmpty(Environment.MachineName))
						tmp += Environment.MachineName;
					setTextHeader(nh, "message-id", tmp);
				}

				#region pass message through filter
				if(willBeSent)
				{
					// Marker header added only to warnings sent as new messages; its value is
					// fixed.
					setTextHeader(nh, "x-fsavag4mse-fqmid", "0,1,0,none");
				}
				#endregion

				setTextHeader(nh, "Subject", subj);

				#region recipient:
				MimeRecipient x = new MimeRecipient();
				// The From address is the configured notification address, or empty when none is
				// set.
				x.Email = NotificationSenderAddress;

				Header h = Header.Create(HeaderId.From);
				h.AppendChild(x);

				nh.AppendChild(h);
				#endregion

				#region sender into TO: field
				if(toSender)
				{
					MimeRecipient y = new MimeRecipient();
					y.Email = msg.FromAddress.ToString();

					h = Header.Create(HeaderId.To);
					h.AppendChild(y);

					nh.AppendChild(h);
				}
				#endregion

				if(bTnef)
				{
					// A TNEF warning is named winmail.dat and keeps the original correlator
					// header.
					nh.FindFirst(HeaderId.ContentType).AppendChild(new MimeParameter("name", "winmail.dat"));

					if((h = sh.FindFirst("x-ms-tnef-correlator")) != null)
						nh.AppendChild(h.Clone());
				}

				if(!bTnef)
				{
					FSTrace.Trace(FSTrace.SEVR_INFO, "Step:2");
					// The non-TNEF warning is a UTF-8 base64 text part, optionally followed by the
					// whole original MIME as a message/rfc822 part.
					using(MemoryStream textInMemoryStrm = new MemoryStream(Encoding.UTF8.GetBytes(text.ToCharArray())))
					{
						MimePart plainPart = new MimePart("text/plain", ContentTransferEncoding.Base64, textInMemoryStrm, CachingMode.Copy);
						plainPart.Headers.FindFirst(HeaderId.ContentType).AppendChild(new MimeParameter("charset", "utf-8"));
						container.AppendChild(plainPart);
					}

					if(attachOriginal)
					{
						FSTrace.Trace(FSTrace.SEVR_INFO, "Step:3");

						using(Stream bodyStream = msg.GetMimeReadStream())
						{
							MimePart messagePart = new MimePart("message/rfc822", ContentTransferEncoding.EightBit, bodyStream, CachingMode.Copy);
							container.AppendChild(messagePart);
						}
					}
					else
					{
						FSTrace.Trace(FSTrace.SEVR_INFO, "Step:3 Skipped (original message should not be attached)");
					}

					return container;
				}

				#region MimeType TNEF
				String subject = msg.Message.Subject;
				if(string.IsNullOrEmpty(subject))
					subject = "message";
				MimePart tnefPart = msg.Message.TnefPart;

				#region Step2, create TNEF part
				using(MemoryStream tnefStream = new MemoryStream(32 * 1024))
				{
					TnefWriter tnefWriter = null;
					FSTrace.Trace(FSTrace.SEVR_INFO, "Step:2");
					using(Stream origTnefStream = tnefPart.GetContentReadStream())
						tnefWriter = TnefSupport.createTnefWarningMessageFromOriginal(origTnefStream, tnefStream, text, subj, NotificationSenderAddress);
					if(tnefWriter == null)
						return null;
					#endregion

					#region Step3, create Embedded TNEF part if needed
					if(attachOriginal)
					{
						FSTrace.Trace(FSTrace.SEVR_INFO, "Step:3");
						tnefWriter.Flush();
						using(Stream origTnefStream = tnefPart.GetContentReadStream())
						{
							// The original is embedded under its subject, or "message" when it has
							// none.
							if(!TnefSupport.embedOriginalTnefMessage(tnefWriter, origTnefStream, subject, (UInt32)text.Length))
								return null;
						}
					}
					else
					{
						FSTrace.Trace(FSTrace.SEVR_INFO, "Step:3 Skipped (original message should not be attached)");
					}
					#endregion

					#region Step4, Update original message's part
					tnefWriter.Flush();
					tnefWriter = null;

					tnefStream.Flush();
					FSTrace.Trace(FSTrace.SEVR_INFO, "Step:4");
					// Rewound so the container copies the TNEF data from its start.
					tnefStream.Seek(0, SeekOrigin.Begin);
					container.SetContentStream(ContentTransferEncoding.Base64, tnefStream, CachingMode.Copy);
					#endregion

					return container;
				}
				#endregion
			}
			catch(Exception e)
			{
				// Any failure disposes the partly built container and returns null.
				FSTrace.Trace(FSTrace.SEVR_ERR, "prepareWarningMessage() FAILED: {0}", e.Message);
				if(container != null)
					container.Dispose();

				container = null;
			}

			return null;
		}

		//-------------------------------------------------------------------------
		static private Boolean sendWarningMessage(MailItem msg, Boolean toSender, Boolean attachOriginal, String text, String subj)
		{
			Boolean bResult = false;
			MimePart mimePart = null;

			FSTrace.Trace(FSTrace.SEVR_INFO, "sendWarningMessage(toSender:{0}, attachOriginal:{1})", toSender, attachOriginal);

			try
			{
				// Prepared as a separate message and written to a new pickup file; CreateNew fails
				// if that file name already exists.
				mimePart = prepareWarningMessage(msg, toSender, attachOriginal, true, text, subj);

				if(mimePart != null)
				{
					String mpickupFilename = Support.newPickupMessageName();
					using(FileStream mpickupStream = new FileStream(mpickupFilename, FileMode.CreateNew, FileAccess.Write, FileShare.None))
					{
						mimePart.WriteTo(mpickupStream);
						bResult = true;
					}
				}
			}
			catch(Exception e)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR, "sendWarningMessage() Failed : {0}", e.Message);
				bResult = false;
			}
			finally
			{
				if(mimePart != null)
				{
					mimePart.Dispose();
					mimePart = null;
				}
			}

			return bResult;
		}

		//-------------------------------------------------------------------------
		internal static Boolean addMsgWarningText(MailItem msg, Boolean toSender, Boolean attachOriginal, String text, String subj)
		{
			Boolean bResult = false;
			MimePart mimePart = null;

			FSTrace.Trace(FSTrace.SEVR_INFO, "addMsgWarningText(toSender:{0}, attachOriginal:{1})", toSender, attachOriginal);

			try
			{
				// Prepared without the marker header and written over the current item's MIME,
				// replacing its content with the warning.
				mimePart = prepareWarningMessage(msg, toSender, attachOriginal, false, text, subj);

				if(mimePart != null)
				{
					using(Stream msgStream = msg.GetMimeWriteStream())
					{
						mimePart.WriteTo(msgStream);
						msgStream.Flush();
						bResult = true;
					}
				}
			}
			catch(Exception e)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR, "addMsgWarningText() Failed : {0}", e.Message);
				bResult = false;
			}
			finally
			{
				if(mimePart != null)
				{
					mimePart.Dispose();
					mimePart = null;
				}
			}

			return bResult;
		}

		//-------------------------------------------------------------------------
		internal static Boolean removeThisMimePart(MimePart part, Boolean bIsAttach)
		{
			Boolean bRemoved = false;

			FSTrace.Trace(FSTrace.SEVR_INFO, "removeThisMimePart(bIsAttach:{0})", bIsAttach);

			try
			{
				// Attachments with a parent are taken out of the tree; a body, or an attachment
				// without a parent, keeps its place with empty content.
				if(part.Parent != null && bIsAttach != false)
				{
					part.RemoveFromParent();
				}
				else
				{
					// Attachments without a parent also lose their content headers before being
					// emptied, while the TNEF correlator header stays.
					if(bIsAttach)
					{
						#region remove headers
						Header header = null;
						HeaderId[] headers = new HeaderId[]
						{
							HeaderId.ContentLocation,			HeaderId.ContentType,			HeaderId.ContentId,
							HeaderId.ContentTransferEncoding,	HeaderId.ContentDescription,	HeaderId.ContentDisposition,
							HeaderId.ContentDuration,			HeaderId.ContentFeatures,
							//ms-tnef-correlator isn't here
						};
						foreach(HeaderId hid in headers)
						{
							if((header = part.Headers.FindFirst(hid)) != null)
								part.Headers.RemoveChild(header);
						}
						#endregion
					}

					using(MemoryStream ms = new MemoryStream())
						part.SetContentStream(ContentTransferEncoding.Base64, ms, CachingMode.Copy);
				}
				bRemoved = true;
			}
			catch(Exception e)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR, "removeThisMimePart() Failed : {0}", e.Message);
				bRemoved = false;
			}

			return bRemoved;
		}

		//-------------------------------------------------------------------------
		internal static void setTextHeader(HeaderList headers, String name, String value)
		{
			try
			{
				Header header;

				// Replaces the first header with this name or appends a new text header; errors
				// are ignored.
				if((header = headers.FindFirst(name)) != null)
					header.Value = value;
				else
					headers.AppendChild(new TextHeader(name, value));
			}
			catch(Exception)
			{
			}
		}

		//-------------------------------------------------------------------------
		private static Boolean isSenderInternal(MailItem mail, SmtpServer server)
		{
			Boolean isInternal = false;

			try
			{
				// An invalid or missing sender is treated as external.
				if(mail == null || !mail.FromAddress.IsValid)
				{
					FSTrace.Trace(FSTrace.SEVR_WARN, "MailItem.FromAddress is not valid");
					return false;
				}

				StringCollection intlDomains = SYNETRADaemon.IntrnalDomains;
				int numInternalDomains = intlDomains != null ? intlDomains.Count : 0;

				String domain = mail.FromAddress.DomainPart;

				// A sender domain accepted as in the organization is internal; otherwise the
				// configured internal domain list is checked, if it has entries.
				AcceptedDomain adom = server.AcceptedDomains.Find(domain);
				if(adom != null && adom.IsInCorporation)
					isInternal = true;
				else if(numInternalDomains > 0)
					isInternal = SYNETRADaemon.isItInternalDomain(domain, intlDomains);
			}
			catch(Exception e)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR, "isSenderInternal() Exception : {0}", e.Message);
			}

			return isInternal;
		}

		//-------------------------------------------------------------------------
		private void quarantineMessage(QTYPE reason, String reason_details, Boolean bShouldBeQuarantined)
		{
			FSTrace.Trace(FSTrace.SEVR_INFO, "quarantineMessage(bQuarant:'{0}', reason:'{1}', details:'{2}')", bShouldBeQuarantined, reason, reason_details);

			// During reprocessing the message is already stored, so only the reason is updated.
			if(m_messageQuarantined == QuarantineStatus.QUARANTINE_REPROCESSING)
			{
				FSTrace.Trace(FSTrace.SEVR_INFO, "Message is to be reprocessed. Qid: {0}. Exit.", m_messageQid);
				UpdateMailReason(reason, reason_details);
				return;
			}

			// The reason is raised for a message that will be stored now or is already stored.
			if(bShouldBeQuarantined || m_messageQuarantined == QuarantineStatus.QUARANTINED)
				UpdateMailReason(reason, reason_details);

			// Stores the message at most once: the MIME is written to a temporary file, handed to
			// the quarantine manager and the file is deleted afterwards; a failure at either step
			// defers the message.
			if(bShouldBeQuarantined && m_messageQuarantined == QuarantineStatus.NONE)
			{
				String stringPathToMailSavedFile = "";
				Int32 mailSavedFileSize = 0;
				if(SerializeMailToFile(ref stringPathToMailSavedFile, ref mailSavedFileSize) == false)
				{
					m_messageShouldBeDeffered = true;
					return;
				}

				m_messageSize = mailSavedFileSize.ToString();

				Int64 qId = -1;

				String sErr = "";
				// Passes the heaviest reason recorded so far, which UpdateMailReason has just set,
				// not the reason argument.
				if(QuarantineMail(stringPathToMailSavedFile, mailSavedFileSize, m_messageReason, m_messageReasonDetails, ref qId, ref sErr) == false)
				{
					m_messageShouldBeDeffered = true;

					if(m_set.ProblematicMailAdminSeverity != FSTrapSeverity.None)
						SYNETRADaemon.sendAlert(m_set.ProblematicMailAdminSeverity, FSTrapId.warnQuarantineMessageFailed, m_props.Sender, m_props.Recipient, m_props.Subject, sErr);
				}
				else
				{
					m_messageQuarantined = QuarantineStatus.QUARANTINED;
					// Later UpdateMailReason calls use this id to raise the stored item's reason.
					m_messageQid = qId.ToString();
				}

				try
				{
					if(File.Exists(stringPathToMailSavedFile))
						File.Delete(stringPathToMailSavedFile);
				}
				catch(Exception e)
				{
					FSTrace.Trace(FSTrace.SEVR_ERR, "Couldn't delete temporary file with mail info. Error: {0}", e.Message);
				}
			}
		}

		//-------------------------------------------------------------------------
		internal static Int32 copyStream(Stream src, Stream dest)
		{
			// Copies in 8 KiB chunks and returns the byte count as Int32, so it is not suited to
			// streams of 2 GiB or more.
			Byte[] buf = new Byte[8 * 1024];
			Int32 r = 0, t = 0;
			while((r = src.Read(buf, 0, buf.Length)) > 0)
			{
				dest.Write(buf, 0, r);
				t += r;
			}
			dest.Flush();
			return t;
		}

		//-------------------------------------------------------------------------
		private Boolean SerializeMailToFile(ref String strPathToSavedFile, ref Int32 iSavedFileSize)
		{
			FSTrace.Trace(FSTrace.SEVR_INFO, "SerializeMailToFile()...");

			Boolean finalResult = true;
			FileStream FW = null;

			try
			{
				// Create temporary file:
				String guidString = Guid.NewGuid().ToString();
				// Each temporary file gets a new GUID name in the configured temporary folder.
				String stringPathToSaveATemporaryMessage = Path.Combine(m_set.tempFolder, guidString);
				strPathToSavedFile = stringPathToSaveATemporaryMessage;

				FSTrace.Trace(FSTrace.SEVR_INFO, "Creating FileStream for '{0}'", strPathToSavedFile);

				FW = new FileStream(strPathToSavedFile, FileMode.Create, FileAccess.Write);

				FSTrace.Trace(FSTrace.SEVR_INFO, "FileStream for '{0}' is created successfully.", strPathToSavedFile);

				using(Stream mimeStream = m_message.GetMimeReadStream())
					iSavedFileSize = copyStream(mimeStream, FW);
				FW.Close(); FW = null;

				FSTrace.Trace(FSTrace.SEVR_INFO, "Mail ({0} bytes) is serialized to file '{1}' successfully.", iSavedFileSize, strPathToSavedFile);
			}
			catch(Exception e)
			{
				// A failure removes the partial file and clears both outputs, so the caller sees
				// an empty path and size 0.
				FSTrace.Trace(FSTrace.SEVR_ERR, "SerializeMailToFile() Failed: {0}", e.Message);
				if(FW != null)
				{
					FW.Close();
					FW = null;
				}

				if(strPathToSavedFile != null)
				{
					if(File.Exists(strPathToSavedFile))
						File.Delete(strPathToSavedFile);
				}

				strPathToSavedFile = "";
				iSavedFileSize = 0;
				finalResult = false;
			}

			return finalResult;
		}

		//-------------------------------------------------------------------------
		private Boolean QuarantineMail(String strPathToSavedMail, Int32 iSavedMailSize, QTYPE reason, String reason_details, ref Int64 lQuarantineId, ref String strErrorDescription)
		{
			FSTrace.Trace(FSTrace.SEVR_INFO, "QuarantineMail()...");

			Boolean finalResult = true;

			try
			{
				StringBuilder senderBuf = new StringBuilder();
				senderBuf.Append("<");
				senderBuf.Append(m_props.Sender);
				senderBuf.Append(">");

				StringBuilder recipientBuf = new StringBuilder();
				// Separates recipients with single spaces: three recipients give "<a> <b> <c>",
				// with no trailing space.
				int recipientCount = 1;
				foreach(EnvelopeRecipient r in m_message.Recipients)
				{
					recipientBuf.Append("<");
					recipientBuf.Append(r.Address.ToString());
					recipientBuf.Append(">");
					if(m_message.Recipients.Count > recipientCount)
						recipientBuf.Append(" ");
					recipientCount++;
				}

				String mailNumber = "";
				Header mailNumberFromHeader;
				// The ApparentlyTo header value, if present, is passed as the mail number;
				// otherwise "0" is used.
				String mailNumberFromHeaderString = ((mailNumberFromHeader = m_message.Message.RootPart.Headers.FindFirst(HeaderId.ApparentlyTo)) == null) ? null : mailNumberFromHeader.Value;
				if(string.IsNullOrEmpty(mailNumberFromHeaderString))
				{
					mailNumber = "0";// means that server was unable to evaluate it
				}
				else
					mailNumber = mailNumberFromHeaderString;

				String sender = m_props.Server;

				String sSubj = m_props.Subject;
				Int32 nReason = Convert.ToInt32(reason);
				String sDetails = reason_details;
				Int32 lSavedSize = iSavedMailSize;
				String messageBodyFilePath = strPathToSavedMail;

				String sReceivedFrom = Support.getStrProperty(m_message,	Support.m_MessageReceivedFrom);

				String sDestType = "";
				FSQuarantineMessageMetaData.MessageMetaData messageMetaData = new FSQuarantineMessageMetaData.MessageMetaData();
				messageMetaData.dtMessageReceived = m_message.DateTimeReceived;
				messageMetaData.eDsnFormatRequested = m_message.DsnFormatRequested;
				messageMetaData.eInboundDeliveryMethod = m_message.InboundDeliveryMethod;
				messageMetaData.eMessageDeliveryPriority = m_message.DeliveryPriority;
				messageMetaData.strEnvelopeId = m_message.EnvelopeId;
				messageMetaData.strOriginalAuthenticator = m_message.OriginalAuthenticator;
				messageMetaData.strOriginatingDomain = m_message.OriginatingDomain;
				RoutingAddress ra = m_message.FromAddress;
				messageMetaData.strFromAddress = ra.ToString();
				messageMetaData.strRecipients = recipientBuf.ToString();
				messageMetaData.arrProperties = new System.Collections.Hashtable();

				IDictionary<String, Object> propertys = m_message.Properties;
				// All mail item properties are copied into the metadata along with the envelope
				// fields.
				foreach(KeyValuePair<String, Object> item in propertys)
					messageMetaData.arrProperties.Add(item.Key, item.Value);

				String strMessageMetaData = FSQuarantineMessageMetaData.SerializeMessageData(messageMetaData);

				FSTrace.Trace(FSTrace.SEVR_INFO, "dtMessageReceived: {0}", messageMetaData.dtMessageReceived);
				FSTrace.Trace(FSTrace.SEVR_INFO, "eDsnFormatRequested: {0}", messageMetaData.eDsnFormatRequested);
				FSTrace.Trace(FSTrace.SEVR_INFO, "eInboundDeliveryMethod: {0}", messageMetaData.eInboundDeliveryMethod);
				FSTrace.Trace(FSTrace.SEVR_INFO, "eMessageDeliveryPriority: {0}", messageMetaData.eMessageDeliveryPriority);
				FSTrace.Trace(FSTrace.SEVR_INFO, "strEnvelopeId: {0}", messageMetaData.strEnvelopeId);
				FSTrace.Trace(FSTrace.SEVR_INFO, "strOriginalAuthenticator: {0}", messageMetaData.strOriginalAuthenticator);
				FSTrace.Trace(FSTrace.SEVR_INFO, "strOriginatingDomain: {0}", messageMetaData.strOriginatingDomain);
				FSTrace.Trace(FSTrace.SEVR_INFO, "strFromAddress: {0}", messageMetaData.strFromAddress);
				FSTrace.Trace(FSTrace.SEVR_INFO, "strRecipients: {0}", messageMetaData.strRecipients);
				FSTrace.Trace(FSTrace.SEVR_INFO, "messageMetaData: {0}", strMessageMetaData);

				QuarantineManager.InitQuarantineManager();
				lQuarantineId = QuarantineManager.QuarantineMail(mailNumber, sender, sDestType, sReceivedFrom, senderBuf.ToString(), recipientBuf.ToString(), sSubj, nReason, lSavedSize, sDetails, messageBodyFilePath, strMessageMetaData);
			}
			catch(Exception e)
			{
				Exception baseEx = e.GetBaseException();
				// COM errors from the quarantine manager are mapped to a short description used in
				// the failure alert; any other error leaves the description unchanged.
				if(baseEx is System.Runtime.InteropServices.COMException)
				{
					System.Runtime.InteropServices.COMException ce = (System.Runtime.InteropServices.COMException)baseEx;
					uint errorCode = (uint)(ce.ErrorCode);
					switch(errorCode)
					{
						case (uint)FQSTAT.E_MAPI_UNCONFIGURED: strErrorDescription = "Wrong parameters."; break;
						case (uint)FQSTAT.E_DATABASE_UNAVAILABLE: strErrorDescription = "Database server is unavailable."; break;
						case (uint)FQSTAT.E_WRONG_DATABASE_CREDENTIALS: strErrorDescription = "Wrong database server credentials."; break;
						case (uint)FQSTAT.E_DATABASE_QUARANTINE: strErrorDescription = "Failed to store information in quarantine database."; break;
						case (uint)FQSTAT.E_PICKUP_QUARANTINE: strErrorDescription = "Failed to store information in quarantine storage."; break;
						default: strErrorDescription = "Unknown error."; break;
					}
				}

				FSTrace.Trace(FSTrace.SEVR_ERR, "QuarantineMail() Failed: {0} ; {1}", e.Message, e.InnerException);

				// The saved file is deleted here on failure; quarantineMessage also deletes it if
				// it still exists.
				if(strPathToSavedMail != null)
				{
					if(File.Exists(strPathToSavedMail))
						File.Delete(strPathToSavedMail);
				}

				finalResult = false;
			}

			return finalResult;
		}

		//-------------------------------------------------------------------------
		private Boolean UpdateMailReason(QTYPE reason, String reason_details)
		{
			Boolean finalResult = true;
			try
			{
				// A reason replaces the current one only when its weight is strictly higher, so
				// the first of equally weighted reasons keeps its details.
				if((int)QREASONS.WeightsTable[reason] > (int)QREASONS.WeightsTable[m_messageReason])
				{
					m_messageReason = reason;
					m_messageReasonDetails = reason_details;

					// For a message already stored, the stored item's reason is updated too.
					if(m_messageQuarantined == QuarantineStatus.QUARANTINED && !String.IsNullOrEmpty(m_messageQid))
					{
						QuarantineManager.UpdateQuarantinedItemReason(Convert.ToInt64(m_messageQid), errCodeFromQuarantineReason(reason), reason_details);
						FSTrace.Trace(FSTrace.SEVR_INFO, "UpdateQuarantinedMailReason() succeed.");
					}
				}
			}
			catch(Exception e)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR, "UpdateQuarantinedMailReason() Failed: {0}", e.Message);
				finalResult = false;
			}

			FSTrace.Trace(FSTrace.SEVR_INFO, "m_messageReason: '{0}', m_messageReasonDetails: '{1}'", m_messageReason, m_messageReasonDetails);

			return finalResult;
		}

		//-------------------------------------------------------------------------
		public static UInt32 errCodeFromQuarantineReason(QTYPE reason)
		{
			// Each listed reason maps to its own fixed code; any other reason, including unknown,
			// gets the default code.
			UInt32 errcode = 0;

			if(reason == QTYPE.QUARANTINE_INFECTED)
				errcode = 0x80040336;
			else if(reason == QTYPE.QUARANTINE_SCANFAILURE)
				errcode = 0x80040330;
			else if(reason == QTYPE.QUARANTINE_SUSPICIOUS)
				errcode = 0x80040337;
			else if(reason == QTYPE.QUARANTINE_DISALLOWED)
				errcode = 0x80040338;
			else if(reason == QTYPE.QUARANTINE_SPAM)
				errcode = 0x80040339;
			else if(reason == QTYPE.QUARANTINE_UNSAFE)
				errcode = 0x80040340;
			else if(reason == QTYPE.QUARANTINE_BANNED)
				errcode = 0x80040341;
			else if(reason == QTYPE.QUARANTINE_GRAYWARE)
				errcode = 0x80040342;
			else
				errcode = 0x80040335;

			return errcode;
		}

	}	//!class FSMessageScanner
}
