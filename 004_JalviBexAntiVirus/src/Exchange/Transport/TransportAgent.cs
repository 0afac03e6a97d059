/*
 * Hooks a routing agent into the transport pipeline and routes each submitted message to one
 * outcome: passed through, rebuilt from a quarantine release, classified and scanned, or split by
 * recipient. The handler first waits for the scanning daemon. It then honours a pass-through
 * property set on an earlier pass, and lets ReprocessMessage rebuild file-delivered quarantine
 * items. Next it classifies the message as inbound, outbound or internal and loads matching scan
 * settings. Trusted senders or recipients skip scanning; otherwise FSMessageScanner decides
 * whether the message is deferred, deleted, forwarded or left alone. Custom mail item properties
 * (pass-through flag, message type, received-from address, quarantine id) carry state between
 * passes over the same item.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;

using JalviBex.AntiVirus.Exchange;
using JalviBex.AntiVirus.Utils;


namespace JalviBex.AntiVirus.Exchange.Transport
{
    /// <summary>
    /// Routing agent whose one subscription, made in the constructor, drives every scanning
    /// decision; it keeps the server and the init event handed in by its creator.
    /// </summary>
    public class TransportAgent : RoutingAgent
    {
        // Ctor. A routing agent must be created in a factory class
        public TransportAgent(SmtpServer server, System.Threading.ManualResetEvent initevent)
        {
            // The server is needed later for accepted-domain lookups during classification and is
            // handed to each scanner the handler creates.
            _server = server;
            _initevent = initevent;
            // From here on the handler runs for every message submitted while this agent instance
            // exists.
            OnSubmittedMessage += new SubmittedMessageEventHandler(OnSubmittedMessageHandler);
            // coordination with new 4.0 Quarantine Release feature
            try
            {
                // A failure is only traced, so the agent still loads; each later call to
                // QuarantineManager in this class sits in its own try block and only traces its
                // failure.
                QuarantineManager.InitQuarantineManager();
            }
            catch (Exception oError)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "Couldn't create QuarantineManager class instance: {0}", oError.Message);
            }
        }

        // This method is invoked by the server once per message
        public void OnSubmittedMessageHandler(SubmittedMessageEventSource source, QueuedMessageEventArgs args)
        {
            FSTrace.WriteLine("*** OnSubmittedMessageHandler ***");

            // If the daemon is not reported as started, the handler returns without touching the
            // message, so it continues through transport without being scanned here.
            if (!Wait_SYNETRAD_Starting())
            {
                FSTrace.Trace(FSTrace.SEVR_WARN, "SYNETRAD is not started");
                return;
            }

            // A value of 1 means an earlier pass, a fork, a forward or a quarantine release
            // already decided this item; any other value goes on to full handling.
            bool bPassThrough = false;
            // PassThrough condition
            bPassThrough = (Support.getIntProperty(args.MailItem, Support.m_MessagePassThrough) == 1);
            if (bPassThrough)
            {
                FSTrace.Trace(FSTrace.SEVR_INFO, "'PassThrough'...");
                // check warning message
                int nAddWarningState = Support.getIntProperty(args.MailItem, Support.m_MessageAddWarning);
                // State 1 or 2 asks for a warning to be added; state 2 also passes true as the
                // restore-pass-through argument of addMsgWarningText.
                if (nAddWarningState == 1/*CloudTag*/ || nAddWarningState == 2/*Safe*/)
                {
                    // reset that message shouldn't be passed through
                    Support.setIntProperty(args.MailItem, Support.m_MessageAddWarning, 0);
                    // The warning state was set back to 0 just above, so a later pass over the
                    // same item finds 0 and does not add the warning a second time.
                    FSTrace.Trace(FSTrace.SEVR_INFO, "'AddMessageWarning'...");
                    string strWarnHead = Support.getStrProperty(args.MailItem, Support.m_MessageWarnText);
                    string strWarnSubj = Support.getStrProperty(args.MailItem, Support.m_MessageWarnSubj);
                    // Both the warning text and the warning subject must be non-empty; with either
                    // missing nothing is added and only a warning is traced.
                    if (!string.IsNullOrEmpty(strWarnHead) && !string.IsNullOrEmpty(strWarnSubj))
                    {
                        FSMessageScanner.addMsgWarningText(args.MailItem, (nAddWarningState == 2)/*bRestorePassThroughProp*/, false/*bDirectionToMbxStore*/, strWarnHead, strWarnSubj);
                    }
                    else
                    {
                        FSTrace.Trace(FSTrace.SEVR_WARN, "Empty Warning...");
                    }
                }
                FSTrace.Trace(FSTrace.SEVR_INFO, "*** Done. ***");
                return; // stop handling
            }

            // ReprocessMessage returns true only for quarantine items that need no further
            // handling; marking them pass-through makes any later pass stop at the check above.
            bPassThrough = ReprocessMessage(args.MailItem);
            // check for releasing message from quarantine
            if (bPassThrough)
            {
                // set PassThrough
                Support.setIntProperty(args.MailItem, Support.m_MessagePassThrough, 1);
                return; // stop handling
            }

            // define message type
            int nMsgType = Support.getIntProperty(args.MailItem, Support.m_MessageTypeProp);
            // A negative stored value counts as no type; items rebuilt by ReprocessMessage may
            // already carry one copied from their metadata, and those skip classification.
            if (nMsgType < 0) // no appropriate message type, define it
            {
                nMsgType = getMessageType(source, args);
            }

            if (nMsgType < 0)
            {
                FSTrace.Trace(FSTrace.SEVR_WARN, "Message type is not defined");
                return;
            }

            // The low two bits of the type index the name table used only for tracing; for example
            // a value of 6 is traced under entry 2 (6 & 0x3).
            FSMessageType enMsgType = Support.getMessageType(nMsgType);
            FSTrace.Trace(FSTrace.SEVR_INFO, "MessageType: {0} ({1}), DeliveryMethod: {2}",
                Support.m_MessageTypes[nMsgType & 0x3], nMsgType, args.MailItem.InboundDeliveryMethod);

            // get scanSettings
            ScanSettings scanSettings = ScanSettings.getScanSettings(enMsgType);
            // Without settings for this message type there is nothing to scan against, so the
            // message continues unchanged.
            if (scanSettings == null)
            {
                FSTrace.Trace(FSTrace.SEVR_WARN, "scanSettings is null");
                return;
            }

            // Runs before scanning: a trusted sender or a fully trusted recipient list ends
            // handling here, and a partly trusted list triggers a fork on the untrusted recipients
            // inside the check.
            bPassThrough = CheckForTrustedSederAndRecipients(source, args, scanSettings);
            // check if we can pass this message
            if (bPassThrough)
            {
                // set PassThrough
                Support.setIntProperty(args.MailItem, Support.m_MessagePassThrough, 1);
                return; // stop handling
            }

            FSMessageScanner msgScanner = new FSMessageScanner(
                _server, source, args.MailItem, scanSettings, SYNETRADaemon.g_stopEvent);
            // Results other than Defer, Delete and Forward fall out of the switch, and the message
            // continues with no action from this agent.
            RalmeBexAction nResult = msgScanner.Scan();
            switch (nResult)
            {
                case RalmeBexAction.Defer:
                    {
                        FSTrace.Trace(FSTrace.SEVR_INFO, "Message has to be deffered");
                        // The transport retries the deferred message after fifteen minutes.
                        source.Defer(new TimeSpan(0, 15, 0));
                    }
                    break;
                case RalmeBexAction.Delete:
                    {
                        FSTrace.Trace(FSTrace.SEVR_INFO, "Message has to be stopped");
                        source.Delete();
                    }
                    break;
                case RalmeBexAction.Forward:
                    {
                        try
                        {
                            string strForwardAddress = msgScanner.ForwardAddress;
                            // A null forward address is normalised to an empty string for the
                            // trace, and an empty one then ends the Forward case with the message
                            // left as it is.
                            if (string.IsNullOrEmpty(strForwardAddress))
                                strForwardAddress = "";
                            FSTrace.Trace(FSTrace.SEVR_INFO, "Message has to be forwarded to : '{0}'", strForwardAddress);
                            if (string.IsNullOrEmpty(strForwardAddress))
                                break;
                            RoutingAddress[] routAdr = new RoutingAddress[1];
                            routAdr[0] = new RoutingAddress(strForwardAddress);
                            // Only a syntactically valid address is used; this single-element
                            // array becomes the expansion target of every original recipient.
                            if (routAdr[0].IsValid)
                            {
                                // to do not handle message second time when we release it
                                Support.setIntProperty(args.MailItem, Support.m_MessagePassThrough, 1);

                                // original recipients to custom ones
                                List<RecipientExpansionInfo> lstRecepExpnInfo = new List<RecipientExpansionInfo>();
                                // Each original recipient has its delivery reports reset to
                                // default and is expanded into the forward address, with
                                // SubmitDenied as the response given for the expansion.
                                foreach (EnvelopeRecipient er in args.MailItem.Recipients)
                                {
                                    er.RequestedReports = DsnTypeRequested.Default;
                                    lstRecepExpnInfo.Add(new RecipientExpansionInfo(er, routAdr,
                                        Microsoft.Exchange.Data.Transport.Smtp.SmtpResponse.SubmitDenied));
                                }
                                // Expansion can leave one entry per original recipient, all for
                                // the same forward address; removing index 1 until a single entry
                                // remains keeps one delivery.
                                source.ExpandRecipients(lstRecepExpnInfo);

                                // normalize recipients
                                while (args.MailItem.Recipients.Count > 1)
                                {
                                    args.MailItem.Recipients.Remove(args.MailItem.Recipients[1]);
                                }
                            }
                            else
                            {
                                FSTrace.Trace(FSTrace.SEVR_WARN, "Destination address is invalid");
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure is only traced; the message continues with whatever
                            // recipient and property changes were already made before it.
                            FSTrace.Trace(FSTrace.SEVR_ERR, "Forward...Failed: '{0}'", ex.Message);
                        }
                    }
                    break;
            }

            FSTrace.Trace(FSTrace.SEVR_INFO, "*** Done. ***");
            return;
        }

        /// <summary>
        /// Waits up to 60 seconds for the init event, then polls the daemon every 30 seconds. The
        /// loop stops once Environment.TickCount, read as unsigned milliseconds since system start,
        /// reaches 300000. On a machine up for ten minutes (600000 ms) a daemon that is not started
        /// yet gets one check, and false comes back at once. The wait runs on the thread handling
        /// the message.
        /// </summary>
        private bool Wait_SYNETRAD_Starting()
        {
            bool bIsStarted = false;

            // If the event is not signalled within 60000 ms the daemon is never checked and false
            // is returned.
            if (_initevent.WaitOne(60000, false))
            {
                while (true)
                {
                    if (SYNETRADaemon.isDaemonStarted())
                    {
                        bIsStarted = true;
                        break;
                    }
                    if ((uint)Environment.TickCount >= 300000u) // give it up after 5-min
                        break;
                    System.Threading.Thread.Sleep(30000);
                }
            }
            return bIsStarted;
        }

        /// <summary>
        /// Classifies a message and stores the type on the item as it goes. A recipient outside
        /// both the in-corporation accepted domains and the daemon's internal-domain list marks the
        /// message outbound. With no inner recipients that outbound type is returned at once;
        /// otherwise inner recipients are forked off and the delivery-method step can overwrite it.
        /// Example: three recipients, two of them inner, sent over Smtp from an intranet host:
        /// outbound is stored, the two are forked, then internal is stored and returned.
        /// </summary>
        private int getMessageType(SubmittedMessageEventSource source, QueuedMessageEventArgs args)
        {
            int nMessageType = (int)FSMessageType.inboundMessage; // def - inbound

            // check 'ReceivedFrom' and write it into property
            string strReceivedFrom = null;
            try
            {
                // A received-from value already stored on the item is used in place of one read
                // from the item, and a freshly read value is cached on the item for later passes.
                strReceivedFrom = Support.getStrProperty(args.MailItem, Support.m_MessageReceivedFrom);
                if (string.IsNullOrEmpty(strReceivedFrom))
                {
                    strReceivedFrom = Support.getReceivedFromIP(args.MailItem);
                    if (!string.IsNullOrEmpty(strReceivedFrom))
                    {
                        Support.setStrProperty(args.MailItem, Support.m_MessageReceivedFrom, strReceivedFrom);
                    }
                }
                if (!string.IsNullOrEmpty(strReceivedFrom))
                    FSTrace.Trace(FSTrace.SEVR_INFO, "ReceivedFrom : '{0}'", strReceivedFrom);
            }
            catch (Exception) { }

            try // check accepted domains
            {
                System.Collections.Specialized.StringCollection arrIntrnlDmn = SYNETRADaemon.IntrnalDomains;
                int nIntrnalDomains = arrIntrnlDmn.Count;
                // collect inner Recipients
                List<EnvelopeRecipient> lstInnerRecipients = new List<EnvelopeRecipient>();
                int nTotalRecipients = args.MailItem.Recipients.Count;
                int nInnerRecipients = 0;
                foreach (EnvelopeRecipient recipient in args.MailItem.Recipients)
                {
                    // A recipient counts as inner if its domain is an accepted domain flagged as
                    // in-corporation or, failing that, matches the daemon's internal-domain list
                    // when that list is not empty.
                    string strDomainPart = recipient.Address.DomainPart;
                    AcceptedDomain accDom = _server.AcceptedDomains.Find(strDomainPart);
                    if (accDom != null && accDom.IsInCorporation)
                    {
                        lstInnerRecipients.Add(recipient);
                    }
                    else if ((nIntrnalDomains > 0) &&
                        SYNETRADaemon.isItInternalDomain(strDomainPart, arrIntrnlDmn))
                    {
                        lstInnerRecipients.Add(recipient);
                    }
                }
                nInnerRecipients = lstInnerRecipients.Count;
                FSTrace.Trace(FSTrace.SEVR_INFO, "TotalRecipients:{0}, InnerRecipients:{1}", nTotalRecipients, nInnerRecipients);
                // Mixed or fully external lists are marked outbound here; a list where every
                // recipient is inner keeps the inbound default until the delivery-method switch
                // below.
                if (nTotalRecipients != nInnerRecipients)
                {
                    nMessageType = (int)FSMessageType.outboundMessage;
                    Support.setIntProperty(args.MailItem, Support.m_MessageTypeProp, nMessageType);
                    // fork this message if there are inner recipients
                    if (nInnerRecipients > 0)
                    {
                        // After the fork, execution continues to the delivery-method switch, whose
                        // inbound or internal type replaces the outbound value and is returned.
                        source.Fork(lstInnerRecipients);
                    }
                    else
                    {
                        FSTrace.Trace(FSTrace.SEVR_INFO, "Don't need to Fork this message");
                        return nMessageType;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure in domain lookups is only traced, and classification goes on to the
                // delivery-method step with whatever type was set so far.
                FSTrace.Trace(FSTrace.SEVR_ERR, "getMessageType() Exception : {0}", ex.Message);
            }

            try
            {
                switch (args.MailItem.InboundDeliveryMethod)
                {
                    case DeliveryMethod.Smtp: // define inbound or internal with Smtp delivery method
                        {
                            nMessageType = (int)FSMessageType.inboundMessage; // def for Smtp
                            Support.setIntProperty(args.MailItem, Support.m_MessageTypeProp, nMessageType);
                            if (!string.IsNullOrEmpty(strReceivedFrom) &&
                                (string.Compare(strReceivedFrom, "127.0.0.1", true) != 0))
                            {
                                FSAddressSet setIpAddr = SYNETRADaemon.IntranetHosts;
                                if (setIpAddr.Contains(strReceivedFrom))
                                {
                                    nMessageType = (int)FSMessageType.internalMessage;
                                    Support.setIntProperty(args.MailItem, Support.m_MessageTypeProp, nMessageType);
                                }
                            }
                        }
                        break;
                    default:
                        // Every delivery method other than Smtp is classified as internal.
                        nMessageType = (int)FSMessageType.internalMessage;
                        Support.setIntProperty(args.MailItem, Support.m_MessageTypeProp, nMessageType);
                        break;
                }

            }
            catch (Exception ex)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "OnSubmittedMessageHandler Exception : {0}", ex.Message);
            }

            return nMessageType;
        }

        /// <summary>
        /// Rebuilds file-delivered items that carry the quarantine header from the data file and
        /// the .msg file the header names, both in the temp folder. The first non-empty header
        /// value is split on commas into item type, operation, quarantine id and data file name.
        /// Returns true when the item needs no more handling: item type 0, or type 1 with operation
        /// 1 after reporting completion. Returns false for ordinary mail, for type 1 with operation
        /// 0 after storing the quarantine id, for other combinations, and on any failure.
        /// </summary>
        private bool ReprocessMessage(MailItem oMailItem)
        {
            DeliveryMethod enDlvr = oMailItem.InboundDeliveryMethod;
            // Only file-delivered items can be quarantine releases here; every other delivery
            // method goes straight to normal handling.
            if (enDlvr != DeliveryMethod.File)
                return false;

            // reprocessing with MailItem objects is prohibited
            // we should create a new mail. But the problem is that we have to add attachment
            // in a stream. OK...

            try
            {
                Microsoft.Exchange.Data.Mime.HeaderList arrHeaders = oMailItem.Message.RootPart.Headers;
                Microsoft.Exchange.Data.Mime.Header[] arrHeaderFound = arrHeaders.FindAll("x-fsavag4mse-fqmid");
                if (arrHeaderFound.Length == 0)
                {
                    FSTrace.Trace(FSTrace.SEVR_INFO, "Reprocessing: predefined header flag is not specified. Exit.");
                    return false; // it's not the reprocessing mail
                }
                // ok - it's a reprocessing mail
                //
                bool bHeaderPresent = false;
                string[] arrHeadRefldDataValues = null;
                foreach (Microsoft.Exchange.Data.Mime.Header h in arrHeaderFound)
                {
                    // Null headers and empty values are skipped, and only the first non-empty
                    // value is used even when several headers match.
                    string strHeadRefldDataValue = (h != null) ? h.Value : null;
                    if (!string.IsNullOrEmpty(strHeadRefldDataValue))
                    {
                        arrHeadRefldDataValues = strHeadRefldDataValue.Split(',');
                        for (int i = 0; i < arrHeadRefldDataValues.Length; i++)
                        {
                            arrHeadRefldDataValues[i] = arrHeadRefldDataValues[i].Trim();
                        }
                        bHeaderPresent = true;
                        break;
                    }
                }
                if (!bHeaderPresent)
                {
                    FSTrace.Trace(FSTrace.SEVR_INFO, "Reprocessing: predefined reprocessing header flag value is not specified. Exit.");
                    return false; // it's not the reprocessing mail
                }
                // A value with fewer than four comma-separated fields makes this indexing throw,
                // which lands in the outer catch and returns false.
                FSTrace.Trace(FSTrace.SEVR_INFO, "Reprocessing: Item type: {0}; Operation type: {1}; Qid: {2}; File: {3}",
                    arrHeadRefldDataValues[0], arrHeadRefldDataValues[1], arrHeadRefldDataValues[2], arrHeadRefldDataValues[3]);
                // Item type "0", traced as an attachment, returns true before any file is read, so
                // the caller marks the item pass-through as it stands.
                if (arrHeadRefldDataValues[0] == "0")
                {
                    FSTrace.Trace(FSTrace.SEVR_INFO, "Reprocessing: Attachment... Exit.");
                    return true;
                }
                // The inbound settings are used only for their temp folder, which holds both the
                // data file and its companion .msg file.
                ScanSettings scanSettings = ScanSettings.getScanSettings(FSMessageType.inboundMessage);

                StringBuilder sbMessageData = new StringBuilder(8192);
                string strTwoRecipients = null;
                {
                    string strDataFilePath = System.IO.Path.Combine(scanSettings.tempFolder, arrHeadRefldDataValues[3]);
                    // The header's file name is combined with the temp folder, and the resolved
                    // path must still lie inside that folder; a name such as ..\other.dat is
                    // refused and false is returned.
                    if (!IsPathInsideFolder(scanSettings.tempFolder, strDataFilePath))
                    {
                        FSTrace.Trace(FSTrace.SEVR_ERR, "Reprocessing: data file '{0}' is outside of the temp folder. Exit.", arrHeadRefldDataValues[3]);
                        return false;
                    }
                    // The data file is read as UTF-16: its first line is the forward-recipient
                    // line, and every later line is concatenated without line breaks into the
                    // metadata text.
                    using (System.IO.StreamReader dataReader = new System.IO.StreamReader(strDataFilePath, System.Text.Encoding.Unicode))
                    {
                        strTwoRecipients = dataReader.ReadLine();
                        string strMessageLine;
                        while ((strMessageLine = dataReader.ReadLine()) != null)
                        {
                            sbMessageData.Append(strMessageLine);
                        }
                    }
                    // create new mail stream
                    string strMessageFilePath = strDataFilePath + ".msg";
                    // The file named by the data path plus ".msg" replaces the item's MIME
                    // content, and both streams are closed before either file is deleted.
                    using (System.IO.FileStream mailStream = new System.IO.FileStream(strMessageFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        using (System.IO.Stream newMimeStream = oMailItem.GetMimeWriteStream())
                        {
                            FSMessageScanner.copyStream(mailStream, newMimeStream);
                        }
                    }
                    // Deletion failures are only traced, so a leftover file does not stop the
                    // rebuild.
                    try
                    {
                        System.IO.File.Delete(strDataFilePath);
                    }
                    catch (Exception exDel)
                    {
                        FSTrace.Trace(FSTrace.SEVR_WARN, "Couldn't remove file. Error {0}", exDel.Message);
                    }
                    try
                    {
                        System.IO.File.Delete(strMessageFilePath);
                    }
                    catch (Exception exDel)
                    {
                        FSTrace.Trace(FSTrace.SEVR_WARN, "Couldn't remove file. Error {0}", exDel.Message);
                    }
                    FSTrace.Trace(FSTrace.SEVR_INFO, "Forward recipients: {0}", strTwoRecipients);
                    FSTrace.Trace(FSTrace.SEVR_INFO, "Metadata: {0}", sbMessageData.ToString());
                    if (strTwoRecipients != null)
                    {
                        // delete the header
                        int nRcptsHeaderEnd = strTwoRecipients.IndexOf(':');
                        // Everything up to and including the first colon is dropped, so "Rcpts:
                        // a@x, b@y" becomes " a@x, b@y"; a line without a colon is used whole.
                        if (nRcptsHeaderEnd != -1)
                            strTwoRecipients = strTwoRecipients.Remove(0, nRcptsHeaderEnd + 1);
                    }
                }
                FSQuarantineMessageMetaData.MessageMetaData msg = new FSQuarantineMessageMetaData.MessageMetaData();

                // ok now deserialize metadata
                bool bDeserialized = false;
                // With empty metadata or a failed parse, an error code is reported for the
                // header's quarantine id and false is returned, so the caller classifies and scans
                // the item whose MIME was already replaced.
                if (sbMessageData.Length != 0)
                {
                    bDeserialized = FSQuarantineMessageMetaData.DeserializeMessageData(sbMessageData.ToString(), ref msg);
                }
                if (sbMessageData.Length == 0 || !bDeserialized)
                {
                    FSTrace.Trace(FSTrace.SEVR_ERR, "Reprocessing: No metadata or broken metadata file. Exit.");
                    // inform FQM MP that reprocessing failed
                    try
                    {
                        // Error: Error_UnableToObtainDataFile
                        QuarantineManager.ProcessQuarantinedItemCompleted(Convert.ToInt64(arrHeadRefldDataValues[2]), 0x80040334, "");
                    }
                    catch (Exception exQmpFail)
                    {
                        FSTrace.Trace(FSTrace.SEVR_ERR, "QuarantineManager.ProcessQuarantinedItemCompleted() Failed : {0}", exQmpFail.Message);
                    }
                    return false;
                }
                // message type property
                string strPropName = Support.getFullPropertyName(Support.m_MessageTypeProp);
                // Type and received-from are copied only when the metadata holds them under their
                // full property names; a copied type lets the handler skip getMessageType.
                if (msg.arrProperties.ContainsKey(strPropName))
                {
                    int nMessageType = Convert.ToInt32(msg.arrProperties[strPropName]);
                    FSTrace.Trace(FSTrace.SEVR_INFO, "Add to mail property: 'MessageType'={0}", nMessageType);
                    Support.setIntProperty(oMailItem, Support.m_MessageTypeProp, nMessageType);
                }
                // received from property
                strPropName = Support.getFullPropertyName(Support.m_MessageReceivedFrom);
                if (msg.arrProperties.ContainsKey(strPropName))
                {
                    string strReceivedFrom = Convert.ToString(msg.arrProperties[strPropName]);
                    FSTrace.Trace(FSTrace.SEVR_INFO, "Add to mail property: 'ReceivedFrom'={0}", strReceivedFrom);
                    Support.setStrProperty(oMailItem, Support.m_MessageReceivedFrom, strReceivedFrom);
                }
                // remove 'fake' recipients
                while (oMailItem.Recipients.Count > 0)
                {
                    // Every current recipient is removed, with reports reset to default first,
                    // before the real recipients are added back below.
                    EnvelopeRecipient er = oMailItem.Recipients[0];
                    er.RequestedReports = DsnTypeRequested.Default;
                    oMailItem.Recipients.Remove(er);
                }
                // retore "original" recipients
                if (strTwoRecipients != null)
                {
                    // The data file's first line wins over the metadata's original list whenever
                    // it was read at all; an empty line splits into one empty address, which is
                    // traced as invalid and adds nobody. Invalid addresses in either list are
                    // skipped.
                    string[] arrForwardRcpts = strTwoRecipients.Split(',');
                    foreach (string str in arrForwardRcpts)
                    {
                        RoutingAddress rAddr = new RoutingAddress(str.Trim());
                        if (rAddr.IsValid)
                        {
                            oMailItem.Recipients.Add(rAddr);
                        }
                        else
                        {
                            FSTrace.Trace(FSTrace.SEVR_WARN, "Forward address: '{0}' is invalid", str);
                        }
                    }
                }
                else
                {
                    string[] arrOriginalRcpts = msg.strRecipients.Split(',');
                    foreach (string str in arrOriginalRcpts)
                    {
                        RoutingAddress rAddr = new RoutingAddress(str.Trim());
                        if (rAddr.IsValid)
                        {
                            oMailItem.Recipients.Add(rAddr);
                        }
                        else
                        {
                            FSTrace.Trace(FSTrace.SEVR_WARN, "Original address: '{0}' is invalid", str);
                        }
                    }
                }
                // Sender and original authenticator are restored only when the metadata holds
                // non-empty values.
                if (!string.IsNullOrEmpty(msg.strFromAddress))
                {
                    oMailItem.FromAddress = new Microsoft.Exchange.Data.Transport.RoutingAddress(msg.strFromAddress);
                }
                if (!string.IsNullOrEmpty(msg.strOriginalAuthenticator))
                {
                    oMailItem.OriginalAuthenticator = msg.strOriginalAuthenticator;
                }
                // change priority
                oMailItem.DeliveryPriority = DeliveryPriority.Normal;

                // Item type 1 with operation 1 is a release: completion code 0 is reported, and
                // true makes the caller set pass-through so the rebuilt item goes on without
                // scanning.
                if ((arrHeadRefldDataValues[0] == "1") && (arrHeadRefldDataValues[1] == "1")) // mail must be released
                {
                    FSTrace.Trace(FSTrace.SEVR_INFO, "Reprocessing: Mail to be released. Notify FQM and exit");
                    // inform FQM MP that mail was released
                    try
                    {
                        QuarantineManager.ProcessQuarantinedItemCompleted(Convert.ToInt64(arrHeadRefldDataValues[2]), 0, "");
                    }
                    catch (Exception exQmpFail)
                    {
                        FSTrace.Trace(FSTrace.SEVR_ERR, "QuarantineManager.ProcessQuarantinedItemCompleted() Failed : {0}", exQmpFail.Message);
                    }
                    return true; // drop this mail
                }
                else if ((arrHeadRefldDataValues[0] == "1") && (arrHeadRefldDataValues[1] == "0")) // mail must be checked
                {
                    FSTrace.Trace(FSTrace.SEVR_INFO, "Reprocessing: Mail to be reprocessed.");
                    // The stored quarantine id lets CheckForTrustedSederAndRecipients report
                    // completion if trust rules let the item through.
                    Support.setStrProperty(oMailItem, Support.m_MessageQuarantineId, arrHeadRefldDataValues[2]);
                    return false; // reprocess mail
                }
            }
            catch (Exception ex)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "ReprocessMessage() Exception : {0}", ex.Message);
            }
            // Reached for other type and operation combinations and after any exception; the item,
            // possibly already rebuilt, then goes through normal classification and scanning.
            return false;
        }

        /// <summary>
        /// Both paths are resolved to full form, and the folder gets exactly one trailing separator
        /// before a case-insensitive prefix test. C:\temp therefore accepts C:\temp\a.dat but not
        /// C:\temp2\a.dat. A null folder is treated as an empty string.
        /// </summary>
        private static bool IsPathInsideFolder(string strFolder, string strPath)
        {
            string strBase = System.IO.Path.GetFullPath((strFolder ?? "").TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar);
            string strFull = System.IO.Path.GetFullPath(strPath);
            return strFull.StartsWith(strBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decides whether trust rules let the message skip scanning. A trusted sender, or a list
        /// where every recipient is trusted, returns true; for items with a quarantine id,
        /// completion code 0 is reported first. With only some recipients trusted, the untrusted
        /// ones are forked off and false is returned. With none trusted, or with no trusted senders
        /// or recipients configured, false is returned and nothing changes.
        /// </summary>
        private bool CheckForTrustedSederAndRecipients(SubmittedMessageEventSource source, QueuedMessageEventArgs args, ScanSettings scanSettings)
        {
            string strQuarantId = Support.getStrProperty(args.MailItem, Support.m_MessageQuarantineId);
            bool bFromQuarantine = !string.IsNullOrEmpty(strQuarantId);
            FSTrace.Trace(FSTrace.SEVR_INFO, "CheckForTrustedSederAndRecipients(bFromQuarantine:{0})", bFromQuarantine);

            // first trusted sender
            if (scanSettings.TrustedSendersCount() > 0)
            {
                // The sender check runs only when at least one trusted sender is configured, and
                // compares the address in its string form.
                RoutingAddress rouAddr = args.MailItem.FromAddress;
                string strFrom = rouAddr.ToString();
                FSTrace.Trace(FSTrace.SEVR_INFO, "FromAddress:{0}", strFrom);
                // check if sender is trusted
                if (scanSettings.IsTrustedSender(strFrom))
                {
                    FSTrace.Trace(FSTrace.SEVR_INFO, "Sender is trusted");
                    if (bFromQuarantine)
                    {
                        // inform FQM MP that mail was released
                        try
                        {
                            QuarantineManager.ProcessQuarantinedItemCompleted(Convert.ToInt64(strQuarantId), 0, "");
                        }
                        catch (Exception exQmpFail)
                        {
                            FSTrace.Trace(FSTrace.SEVR_ERR, "QuarantineManager.ProcessQuarantinedItemCompleted() Failed : {0}", exQmpFail.Message);
                        }
                    }
                    return true; // stop handling
                }
            }

            // second trusted recipients
            if (scanSettings.TrustedRecipientsCount() <= 0)
                return false;

            // collect not trusted Recipients
            List<EnvelopeRecipient> lstNotTrustedRecipients = new List<EnvelopeRecipient>();
            int nTotalRecipients = args.MailItem.Recipients.Count;
            int nTrustedRecipients = 0;
            foreach (EnvelopeRecipient recipient in args.MailItem.Recipients)
            {
                if (!scanSettings.IsTrustedRecipient(recipient.Address.ToString()))
                {
                    lstNotTrustedRecipients.Add(recipient);
                }
            }
            // The trusted count is the total minus the untrusted ones; for example 5 recipients
            // with 2 untrusted gives 3 trusted, which leads to the fork branch below.
            nTrustedRecipients = nTotalRecipients - lstNotTrustedRecipients.Count;
            FSTrace.Trace(FSTrace.SEVR_INFO, "TotalRecipients:{0}, TrustedRecipients:{1}", nTotalRecipients, nTrustedRecipients);
            // Zero trusted recipients, including an empty recipient list, returns false without
            // changing anything.
            if (nTrustedRecipients <= 0)
            {
                return false;
            }
            if (nTrustedRecipients == nTotalRecipients)
            {
                FSTrace.Trace(FSTrace.SEVR_INFO, "All recipients are trusted");
                if (bFromQuarantine)
                {
                    // inform FQM MP that mail was released
                    try
                    {
                        QuarantineManager.ProcessQuarantinedItemCompleted(Convert.ToInt64(strQuarantId), 0, "");
                    }
                    catch (Exception exQmpFail)
                    {
                        FSTrace.Trace(FSTrace.SEVR_ERR, "QuarantineManager.ProcessQuarantinedItemCompleted() Failed : {0}", exQmpFail.Message);
                    }
                }
                return true; // stop handling
            }
            else
            {
                // for this type of distribution somebody in ML can get copy of the message because we
                // fork it at the very beginning and don't wait Scan result
                // but this message copy should contain metadata with concrete message data (TotalRecips==1,
                // Trusted state for delivered recipient...
                FSTrace.Trace(FSTrace.SEVR_INFO, "Some recipients are trusted...Create message copy for trusted recipients and pass it through");
                // stop handling message copy for trusted recipients
                // set PassThrough
                Support.setIntProperty(args.MailItem, Support.m_MessagePassThrough, 1);
                // The pass-through flag is 1 only while the fork is made and is reset to 0 right
                // after; returning false sends this item on to scanning.
                source.Fork(lstNotTrustedRecipients);
                // don't handle message second time when this step is completed
                Support.setIntProperty(args.MailItem, Support.m_MessagePassThrough, 0);
                return false;
            }
        }

        #region MemberVariables

        /// <summary>
        /// Set once in the constructor; used for accepted-domain lookups in getMessageType and
        /// passed to each FSMessageScanner the handler creates.
        /// </summary>
        private SmtpServer _server; // our object should know the server object it was created on
        // Event to notify incoming new message at the transport
        private System.Threading.ManualResetEvent _initevent;

        #endregion // MemberVariables
    }
}
