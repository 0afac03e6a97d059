/*
 * Converts a message's envelope metadata to and from a small XML string. SerializeMessageData
 * writes one element per field under a MessageData root, with the value in a Value attribute, plus
 * a Properties element whose attributes are the hashtable entries. DeserializeMessageData reads
 * the same layout back into a struct supplied by the caller and sets only the fields whose
 * elements are present. It reports any parse failure by returning false instead of throwing.
 */
using System;
using System.Xml;
using Microsoft.Exchange.Data.Transport;
using JalviBex.AntiVirus.Utils;
using System.Collections;

namespace JalviBex.AntiVirus.Exchange.Transport
{
    internal static class FSQuarantineMessageMetaData
    {

        /// <summary>
        /// Enum fields are written by name and read back with Enum.Parse. The keys of arrProperties
        /// become XML attribute names.
        /// </summary>
        public struct MessageMetaData
        {
            public DateTime dtMessageReceived;                  //MessageReceivedTime
            public DeliveryPriority eMessageDeliveryPriority;
            public DsnFormatRequested eDsnFormatRequested;
            public string strEnvelopeId;                        //Envelope ID of the inbound message.
            public string strFromAddress;                       //SMTP email address originator for the message.
            public DeliveryMethod eInboundDeliveryMethod;
            public string strOriginalAuthenticator;             //SMTP authenticator presented as part of the enevelope.                
            public string strOriginatingDomain;                 //SMTP email address originator's domain for the message
            public string strRecipients;                        //list of individual recipients of the message
            public Hashtable arrProperties;
        }

        /// <summary>
        /// Builds the whole document in memory and returns it as a string. arrProperties is
        /// enumerated directly, so the struct must carry a non-null table.
        /// </summary>
        public static string SerializeMessageData(MessageMetaData messageMetaData)
        {
            XmlDocument xmlMessageMetaData = new XmlDocument();
            XmlNode rootNode = xmlMessageMetaData.CreateElement("MessageData");
            xmlMessageMetaData.AppendChild(rootNode);
            XmlElement childNode = null;

            childNode = xmlMessageMetaData.CreateElement("MessageReceivedDateTime");
            // The round-trip "o" format keeps fractional seconds and the DateTime kind, which
            // DeserializeMessageData restores with RoundtripKind.
            childNode.SetAttribute("Value", messageMetaData.dtMessageReceived.ToString("o"));
            xmlMessageMetaData.DocumentElement.AppendChild(childNode);

            childNode = xmlMessageMetaData.CreateElement("MessageDeliveryPriority");
            childNode.SetAttribute("Value", messageMetaData.eMessageDeliveryPriority.ToString());
            xmlMessageMetaData.DocumentElement.AppendChild(childNode);

            childNode = xmlMessageMetaData.CreateElement("DsnFormatRequested");
            childNode.SetAttribute("Value", messageMetaData.eDsnFormatRequested.ToString());
            xmlMessageMetaData.DocumentElement.AppendChild(childNode);

            childNode = xmlMessageMetaData.CreateElement("EnvelopeId");
            childNode.SetAttribute("Value", messageMetaData.strEnvelopeId);
            xmlMessageMetaData.DocumentElement.AppendChild(childNode);

            childNode = xmlMessageMetaData.CreateElement("FromAddress");
            childNode.SetAttribute("Value", messageMetaData.strFromAddress);
            xmlMessageMetaData.DocumentElement.AppendChild(childNode);

            childNode = xmlMessageMetaData.CreateElement("InboundDeliveryMethod");
            childNode.SetAttribute("Value", messageMetaData.eInboundDeliveryMethod.ToString());
            xmlMessageMetaData.DocumentElement.AppendChild(childNode);

            childNode = xmlMessageMetaData.CreateElement("OriginalAuthenticator");
            childNode.SetAttribute("Value", messageMetaData.strOriginalAuthenticator);
            xmlMessageMetaData.DocumentElement.AppendChild(childNode);

            childNode = xmlMessageMetaData.CreateElement("OriginatingDomain");
            childNode.SetAttribute("Value", messageMetaData.strOriginatingDomain);
            xmlMessageMetaData.DocumentElement.AppendChild(childNode);

            childNode = xmlMessageMetaData.CreateElement("Recipients");
            childNode.SetAttribute("Value", messageMetaData.strRecipients);
            xmlMessageMetaData.DocumentElement.AppendChild(childNode);

            // Properties are stored as attributes of a single element, so each key's text must be
            // a valid XML attribute name, and every value comes back as a string after a round
            // trip.
            childNode = xmlMessageMetaData.CreateElement("Properties");
            foreach (DictionaryEntry entry in messageMetaData.arrProperties)
            {
                FSTrace.Trace(FSTrace.SEVR_INFO, "Properties: Key = {0}, Value = {1}", entry.Key, entry.Value);
                childNode.SetAttribute(entry.Key.ToString(), entry.Value.ToString());
            }
            xmlMessageMetaData.DocumentElement.AppendChild(childNode);

            System.IO.StringWriter sw = new System.IO.StringWriter();
            xmlMessageMetaData.Save(sw);
            string strXmlMessageMetaData = sw.ToString();
            sw.Close();

            return strXmlMessageMetaData;
        }

        /// <summary>
        /// Fills messageMetaData in place and returns true on success. Missing elements leave the
        /// matching fields as the caller passed them. An element without a Value attribute, an
        /// unparsable date or an unknown enum name throws inside the try, so the method returns
        /// false, possibly after some fields were already set.
        /// </summary>
        public static bool DeserializeMessageData(string strXmlMessageMetaData, ref MessageMetaData messageMetaData)
        {
            try
            {
                XmlDocument xmlMessageMetaData = new XmlDocument();
                // A null resolver keeps the parser from fetching external resources, such as DTDs,
                // that the input refers to.
                xmlMessageMetaData.XmlResolver = null;
                xmlMessageMetaData.LoadXml(strXmlMessageMetaData);
                XmlNode xmlMsgMetaData = null;
                // The ".//" path matches the first element of that name anywhere below the root,
                // not only direct children.
                xmlMsgMetaData = xmlMessageMetaData.DocumentElement.SelectSingleNode(".//MessageReceivedDateTime");
                if (xmlMsgMetaData != null)
                {
                    FSTrace.Trace(FSTrace.SEVR_INFO, "MessageReceivedDateTime: {0}", xmlMsgMetaData.Attributes["Value"].Value);
                    // RoundtripKind restores the UTC, local or unspecified kind that the "o"
                    // format wrote.
                    messageMetaData.dtMessageReceived = DateTime.Parse(xmlMsgMetaData.Attributes["Value"].Value, null, System.Globalization.DateTimeStyles.RoundtripKind);
                }
                xmlMsgMetaData = xmlMessageMetaData.DocumentElement.SelectSingleNode(".//MessageDeliveryPriority");
                if (xmlMsgMetaData != null)
                {
                    FSTrace.Trace(FSTrace.SEVR_INFO, "MessageDeliveryPriority: {0}", xmlMsgMetaData.Attributes["Value"].Value);
                    messageMetaData.eMessageDeliveryPriority = (DeliveryPriority)Enum.Parse(typeof(DeliveryPriority), xmlMsgMetaData.Attributes["Value"].Value);
                }
                xmlMsgMetaData = xmlMessageMetaData.DocumentElement.SelectSingleNode(".//DsnFormatRequested");
                if (xmlMsgMetaData != null)
                {
                    FSTrace.Trace(FSTrace.SEVR_INFO, "DsnFormatRequested: {0}", xmlMsgMetaData.Attributes["Value"].Value);
                    messageMetaData.eDsnFormatRequested = (DsnFormatRequested)Enum.Parse(typeof(DsnFormatRequested), xmlMsgMetaData.Attributes["Value"].Value);
                }
                xmlMsgMetaData = xmlMessageMetaData.DocumentElement.SelectSingleNode(".//EnvelopeId");
                if (xmlMsgMetaData != null)
                {
                    FSTrace.Trace(FSTrace.SEVR_INFO, "EnvelopeId: {0}", xmlMsgMetaData.Attributes["Value"].Value);
                    messageMetaData.strEnvelopeId = xmlMsgMetaData.Attributes["Value"].Value;
                }
                xmlMsgMetaData = xmlMessageMetaData.DocumentElement.SelectSingleNode(".//FromAddress");
                if (xmlMsgMetaData != null)
                {
                    FSTrace.Trace(FSTrace.SEVR_INFO, "FromAddress: {0}", xmlMsgMetaData.Attributes["Value"].Value);
                    messageMetaData.strFromAddress = xmlMsgMetaData.Attributes["Value"].Value;
                }
                xmlMsgMetaData = xmlMessageMetaData.DocumentElement.SelectSingleNode(".//InboundDeliveryMethod");
                if (xmlMsgMetaData != null)
                {
                    FSTrace.Trace(FSTrace.SEVR_INFO, "InboundDeliveryMethod: {0}", xmlMsgMetaData.Attributes["Value"].Value);
                    messageMetaData.eInboundDeliveryMethod = (DeliveryMethod)Enum.Parse(typeof(DeliveryMethod), xmlMsgMetaData.Attributes["Value"].Value);
                }
                xmlMsgMetaData = xmlMessageMetaData.DocumentElement.SelectSingleNode(".//OriginalAuthenticator");
                if (xmlMsgMetaData != null)
                {
                    FSTrace.Trace(FSTrace.SEVR_INFO, "OriginalAuthenticator: {0}", xmlMsgMetaData.Attributes["Value"].Value);
                    messageMetaData.strOriginalAuthenticator = xmlMsgMetaData.Attributes["Value"].Value;
                }
                xmlMsgMetaData = xmlMessageMetaData.DocumentElement.SelectSingleNode(".//OriginatingDomain");
                if (xmlMsgMetaData != null)
                {
                    FSTrace.Trace(FSTrace.SEVR_INFO, "OriginatingDomain: {0}", xmlMsgMetaData.Attributes["Value"].Value);
                    messageMetaData.strOriginatingDomain = xmlMsgMetaData.Attributes["Value"].Value;
                }
                xmlMsgMetaData = xmlMessageMetaData.DocumentElement.SelectSingleNode(".//Recipients");
                if (xmlMsgMetaData != null)
                {
                    FSTrace.Trace(FSTrace.SEVR_INFO, "Recipients: {0}", xmlMsgMetaData.Attributes["Value"].Value);
                    messageMetaData.strRecipients = xmlMsgMetaData.Attributes["Value"].Value;
                }
                xmlMsgMetaData = xmlMessageMetaData.DocumentElement.SelectSingleNode(".//Properties");
                if (xmlMsgMetaData != null)
                {
                    // A new Hashtable replaces any table the caller passed in. Attribute names
                    // within one element are unique, so Add does not meet duplicate keys here.
                    messageMetaData.arrProperties = new Hashtable();
                    for (int iIndex = 0; iIndex < xmlMsgMetaData.Attributes.Count; iIndex++)
                    {
                        FSTrace.Trace(FSTrace.SEVR_INFO, "{0}:{1}", xmlMsgMetaData.Attributes[iIndex].Name, xmlMsgMetaData.Attributes[iIndex].Value);
                        messageMetaData.arrProperties.Add(xmlMsgMetaData.Attributes[iIndex].Name, xmlMsgMetaData.Attributes[iIndex].Value);
                    }
                }
            }
            catch (Exception ex)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "Exception in  DeserializeMessageData(). Message: {0}", ex.Message);
                return false; // something went wrong
            }

            // Reached only when every present element parsed without an exception.
            return true;    //everything was good till this point
        }
    }
}
